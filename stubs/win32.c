/*
 * Stand-in for the Win32 calls of LandeLia's Native class on Linux (Mono): kernel32's
 * LoadLibraryExW, gdi32's CreateDIBSection and DeleteObject, user32's GetParent, SetParent and
 * GetFocus. Each hands on to the library that does that work here: dlopen, libgdiplus (an
 * HBITMAP is a GpBitmap, which Mono's Image.FromHbitmap reads) and Mono's own Windows Forms
 * driver (System.Windows.Forms.XplatUI) for its windows. RtlMoveMemory needs no C: the dllmap
 * in LandeLia.dll.config sends it to libc's memmove.
 * Built with: gcc -shared -fPIC -o libwin32.so win32.c -ldl
 */
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* ---- kernel32 ------------------------------------------------------------------------- */

void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    char utf8[4096];
    size_t n = 0;
    (void)file;
    (void)flags;
    if (path == NULL) { errno = EINVAL; return NULL; }
    for (; *path != 0; path++) {
        uint32_t c = *path;
        if (c >= 0xD800 && c <= 0xDBFF && path[1] >= 0xDC00 && path[1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (path[1] - 0xDC00);
            path++;
        }
        if (n + 5 > sizeof utf8) { errno = ENAMETOOLONG; return NULL; }
        if (c < 0x80) utf8[n++] = (char)c;
        else if (c < 0x800) { utf8[n++] = (char)(0xC0 | (c >> 6)); utf8[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            utf8[n++] = (char)(0xE0 | (c >> 12)); utf8[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            utf8[n++] = (char)(0xF0 | (c >> 18)); utf8[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            utf8[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); utf8[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    utf8[n] = 0;
    void *module = dlopen(utf8, RTLD_NOW | RTLD_GLOBAL);
    if (module == NULL) errno = ENOENT;
    return module;
}

/* ---- gdi32 through libgdiplus ----------------------------------------------------------- */

typedef struct {
    uint32_t biSize;
    int32_t biWidth;
    int32_t biHeight;
    uint16_t biPlanes;
    uint16_t biBitCount;
    uint32_t biCompression, biSizeImage;
    int32_t biXPelsPerMeter, biYPelsPerMeter;
    uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

typedef struct {
    uint32_t GdiplusVersion;
    void *DebugEventCallback;
    int SuppressBackgroundThread;
    int SuppressExternalCodecs;
} GdiplusStartupInput;

typedef int (*GdiplusStartupFn)(uintptr_t *, const GdiplusStartupInput *, void *);
typedef int (*CreateBitmapFn)(int, int, int, int, void *, void **);
typedef int (*DisposeImageFn)(void *);

/* The bits of each bitmap handed out, freed again by DeleteObject. */
typedef struct Dib { void *bitmap; void *bits; struct Dib *next; } Dib;

static pthread_mutex_t dib_lock = PTHREAD_MUTEX_INITIALIZER;
static Dib *dibs;
static CreateBitmapFn create_bitmap;
static DisposeImageFn dispose_image;

static int gdiplus_ready(void)
{
    if (create_bitmap != NULL) return 1;
    void *lib = dlopen("libgdiplus.so.0", RTLD_NOW | RTLD_GLOBAL);
    if (lib == NULL) return 0;
    GdiplusStartupFn startup = (GdiplusStartupFn)dlsym(lib, "GdiplusStartup");
    dispose_image = (DisposeImageFn)dlsym(lib, "GdipDisposeImage");
    CreateBitmapFn create = (CreateBitmapFn)dlsym(lib, "GdipCreateBitmapFromScan0");
    if (startup == NULL || dispose_image == NULL || create == NULL) return 0;
    GdiplusStartupInput input = { 1, NULL, 0, 0 };
    uintptr_t token;
    if (startup(&token, &input, NULL) != 0) return 0;
    create_bitmap = create;
    return 1;
}

void *CreateDIBSection(void *hdc, const BITMAPINFOHEADER *bmi, uint32_t usage, void **bits,
                       void *section, uint32_t offset)
{
    (void)hdc; (void)usage; (void)section; (void)offset;
    if (bits != NULL) *bits = NULL;
    if (bmi == NULL || bits == NULL || bmi->biBitCount != 32 || bmi->biWidth <= 0 || bmi->biHeight == 0)
        return NULL;
    int width = bmi->biWidth;
    int height = bmi->biHeight < 0 ? -bmi->biHeight : bmi->biHeight;
    pthread_mutex_lock(&dib_lock);
    void *bitmap = NULL;
    Dib *dib = NULL;
    void *data = gdiplus_ready() ? calloc((size_t)width * height, 4) : NULL;
    if (data != NULL && (dib = malloc(sizeof *dib)) != NULL
        && create_bitmap(width, height, width * 4, 0x22009 /* PixelFormat32bppRGB */, data, &bitmap) == 0) {
        dib->bitmap = bitmap;
        dib->bits = data;
        dib->next = dibs;
        dibs = dib;
        *bits = data;
    } else {
        free(dib);
        free(data);
        bitmap = NULL;
    }
    pthread_mutex_unlock(&dib_lock);
    return bitmap;
}

int DeleteObject(void *object)
{
    int found = 0;
    pthread_mutex_lock(&dib_lock);
    for (Dib **p = &dibs; *p != NULL; p = &(*p)->next) {
        if ((*p)->bitmap == object) {
            Dib *dib = *p;
            *p = dib->next;
            dispose_image(dib->bitmap);
            free(dib->bits);
            free(dib);
            found = 1;
            break;
        }
    }
    pthread_mutex_unlock(&dib_lock);
    return found;
}

/* ---- user32 through Mono's Windows Forms driver ------------------------------------------ */

/* Mono's embedding API, exported by the mono executable that hosts this library. */
void *mono_image_loaded(const char *name);
void *mono_class_from_name(void *image, const char *name_space, const char *name);
void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);
void *mono_object_unbox(void *obj);

static void *invoke_xplatui(const char *name, int count, void **args)
{
    void *image = mono_image_loaded("System.Windows.Forms");
    void *klass = image != NULL ? mono_class_from_name(image, "System.Windows.Forms", "XplatUI") : NULL;
    void *method = klass != NULL ? mono_class_get_method_from_name(klass, name, count) : NULL;
    if (method == NULL) return NULL;
    void *exc = NULL;
    void *result = mono_runtime_invoke(method, NULL, args, &exc);
    if (exc != NULL || result == NULL) return NULL;
    return *(void **)mono_object_unbox(result);
}

void *GetParent(void *hwnd)
{
    uint8_t with_owner = 0; /* MonoBoolean */
    void *args[] = { &hwnd, &with_owner };
    return invoke_xplatui("GetParent", 2, args);
}

void *SetParent(void *hwnd, void *parent)
{
    void *args[] = { &hwnd, &parent };
    return invoke_xplatui("SetParent", 2, args);
}

void *GetFocus(void)
{
    return invoke_xplatui("GetFocus", 0, NULL);
}
