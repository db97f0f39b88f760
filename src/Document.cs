using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace LandeLia
{
    /// <summary>Datenquelle mit wahlfreiem Blockzugriff (fuer PDFium).</summary>
    internal abstract class BlockSource : IDisposable
    {
        public abstract long Length { get; }
        public abstract int Read(long position, byte[] buffer, int count);
        public virtual void Dispose() { }
    }

    internal sealed class FileBlockSource : BlockSource
    {
        private readonly FileStream _stream;
        private readonly object _sync = new object();
        public FileBlockSource(string path)
        {
            // Shared read/write/delete lets other programs keep editing, moving or deleting the
            // file while the preview holds it open.
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
        }
        public override long Length { get { return _stream.Length; } }
        public override int Read(long position, byte[] buffer, int count)
        {
            // Seek and read must stay one step, because the stream position is shared state.
            lock (_sync)
            {
                _stream.Position = position;
                int total = 0;
                while (total < count)
                {
                    // Loops because FileStream.Read may return fewer bytes than asked; it stops
                    // early only at end of file.
                    int n = _stream.Read(buffer, total, count - total);
                    if (n <= 0) break;
                    total += n;
                }
                return total;
            }
        }
        public override void Dispose() { _stream.Dispose(); }
    }

    internal sealed class MemoryBlockSource : BlockSource
    {
        private readonly byte[] _data;
        public MemoryBlockSource(byte[] data) { _data = data; }
        public override long Length { get { return _data.Length; } }
        public override int Read(long position, byte[] buffer, int count)
        {
            // Out-of-range positions return 0 bytes; the caller treats a short read as failure.
            if (position < 0 || position >= _data.Length) return 0;
            int n = (int)Math.Min((long)count, _data.Length - position);
            Buffer.BlockCopy(_data, (int)position, buffer, 0, n);
            return n;
        }
    }

    /// <summary>
    /// Ein mit PDFium geoeffnetes PDF-Dokument plus zugehoerige Formfuell-Umgebung.
    /// Rendern erzeugt einzelne Seitenbitmaps.
    /// </summary>
    internal sealed class PdfDocument : IDisposable
    {
        public int PageCount { get; private set; }
        public bool HasForms { get { return _form != IntPtr.Zero; } }

        public static PdfDocument Open(BlockSource source)
        {
            Pdfium.EnsureLoaded();
            return OpenLoaded(source);
        }

        // On its own, so that Mono binds the pdfium calls after EnsureLoaded, not when Open is compiled.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PdfDocument OpenLoaded(BlockSource source)
        {
            PdfDocument doc = new PdfDocument();
            doc._source = source;
            doc._getBlock = doc.GetBlock;
            lock (Pdfium.Lock)
            {
                // 24 bytes holds FPDF_FILEACCESS on 64-bit: an unsigned long m_FileLen padded to 8
                // bytes, the m_GetBlock pointer at 8, and m_Param at 16.
                doc._fileAccess = Marshal.AllocHGlobal(24);
                Marshal.WriteInt64(doc._fileAccess, 0, 0L); // m_FileLen  (FPDF_FILEACCESS-Layout)
                // A file over 4 GiB is clamped to uint.MaxValue, since m_FileLen is 32-bit on
                // Windows.
                Marshal.WriteInt32(doc._fileAccess, 0, (int)Math.Min(source.Length, uint.MaxValue)); // m_FileLen (falls truncated)
                // The delegate is kept in _getBlock so the GC does not collect it while pdfium
                // holds the function pointer.
                Marshal.WriteIntPtr(doc._fileAccess, 8, Marshal.GetFunctionPointerForDelegate(doc._getBlock));
                Marshal.WriteIntPtr(doc._fileAccess, 16, IntPtr.Zero);
                doc._doc = Pdfium.FPDF_LoadCustomDocument(doc._fileAccess, IntPtr.Zero);
                if (doc._doc == IntPtr.Zero)
                {
                    uint code = Pdfium.FPDF_GetLastError();
                    // Dispose frees _fileAccess, and the document handle is still zero at this
                    // point, so only the unmanaged block and the source get released.
                    doc.Dispose();
                    throw new PdfOpenException(ErrorMessage(code));
                }
                // A zeroed 1024-byte block is larger than FPDF_FORMFILLINFO, so every callback the
                // engine may look for reads as null.
                doc._formInfo = Marshal.AllocHGlobal(1024);
                for (int i = 0; i < 1024; i += 8) Marshal.WriteInt64(doc._formInfo, i, 0);
                Marshal.WriteInt32(doc._formInfo, 0, 2); // FPDF_FORMFILLINFO_VERSION
                doc._form = Pdfium.FPDFDOC_InitFormFillEnvironment(doc._doc, doc._formInfo);
                doc.PageCount = Pdfium.FPDF_GetPageCount(doc._doc);
            }
            return doc;
        }

        public static string ErrorMessage(uint code)
        {
            switch (code)
            {
                case Pdfium.FPDF_ERR_FILE: return "Die Datei konnte nicht gelesen werden.";
                case Pdfium.FPDF_ERR_FORMAT: return "Keine gueltige PDF-Datei.";
                case Pdfium.FPDF_ERR_PASSWORD: return "Passwortgeschuetzte PDF-Datei - keine Vorschau moeglich.";
                case Pdfium.FPDF_ERR_SECURITY: return "Die Sicherheitseinstellungen der PDF-Datei verhindern die Vorschau.";
                case Pdfium.FPDF_ERR_PAGE: return "Die Seite konnte nicht geladen werden.";
                default: return "PDF konnte nicht geoeffnet werden (pdfium-Fehler " + code + ").";
            }
        }

        private int GetBlock(IntPtr param, uint position, IntPtr pBuf, uint size)
        {
            try
            {
                // A zero-length request counts as success without touching the source.
                if (size == 0) return 1;
                // The scratch buffer only grows and is reused across calls. Sharing it is only
                // sound because every pdfium call runs under Pdfium.Lock.
                if (_scratch.Length < size) _scratch = new byte[size];
                int n = _source.Read(position, _scratch, (int)size);
                // A short read (truncated file, position past the end) reports failure, so pdfium
                // never sees partial data.
                if (n < size) return 0;
                Marshal.Copy(_scratch, 0, pBuf, (int)size);
                return 1;
            }
            catch (Exception ex) { Log.Write("GetBlock-Fehler: " + ex.Message); return 0; }
        }

        /// <summary>Seitengroesse in Punkt (1 pt = 1/72 Zoll).</summary>
        public SizeF GetPageSize(int index)
        {
            lock (Pdfium.Lock)
            {
                FS_SIZEF size = new FS_SIZEF();
                if (_doc == IntPtr.Zero || Pdfium.FPDF_GetPageSizeByIndexF(_doc, index, ref size) == 0 || size.width <= 0 || size.height <= 0)
                    return new SizeF(595, 842);
                return new SizeF(size.width, size.height);
            }
        }

        /// <summary>Rendert die Seite in die vorhandene 32bpp-Zielflaeche (BGRA, oben-unten).</summary>
        public void RenderInto(int index, int width, int height, IntPtr dest, int destStride)
        {
            RenderInto(index, width, height, dest, destStride, 0);
        }

        public void RenderInto(int index, int width, int height, IntPtr dest, int destStride, int rotate)
        {
            Stopwatch total = Stopwatch.StartNew();
            lock (Pdfium.Lock)
            {
                // The time spent waiting for the global lock is logged apart from the render time
                // to expose contention between threads.
                long lockWait = total.ElapsedMilliseconds;
                Stopwatch work = Stopwatch.StartNew();
                if (_doc == IntPtr.Zero) throw new PdfOpenException("Dokument ist geschlossen.");
                IntPtr page = Pdfium.FPDF_LoadPage(_doc, index);
                if (page == IntPtr.Zero) throw new PdfOpenException(ErrorMessage(Pdfium.FPDF_GetLastError()));
                Log.Write("RenderInto: Lock nach " + lockWait + " ms, rendere Seite " + index + " " + width + "x" + height + " rotate=" + rotate);
                try
                {
                    // Form pages must be attached before drawing and detached before
                    // FPDF_ClosePage, which the finally block below does.
                    if (_form != IntPtr.Zero) Pdfium.FORM_OnAfterLoadPage(page, _form);
                    IntPtr bitmap = Pdfium.FPDFBitmap_CreateEx(width, height, Pdfium.FPDFBitmap_BGRA, IntPtr.Zero, 0);
                    if (bitmap == IntPtr.Zero) throw new PdfOpenException("Bitmap konnte nicht angelegt werden (" + width + "x" + height + ").");
                    try
                    {
                        // Filled opaque white first, because pdfium draws onto whatever the bitmap
                        // holds and transparent areas would otherwise come out black.
                        Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFFu);
                        Pdfium.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, rotate, Pdfium.FPDF_ANNOT);
                        // FFLDraw runs after page rendering so that form field appearances are
                        // drawn on top of the page content.
                        if (_form != IntPtr.Zero) Pdfium.FPDF_FFLDraw(_form, bitmap, page, 0, 0, width, height, rotate, Pdfium.FPDF_ANNOT);
                        IntPtr buf = Pdfium.FPDFBitmap_GetBuffer(bitmap);
                        int srcStride = Pdfium.FPDFBitmap_GetStride(bitmap);
                        // Copies width * 4 bytes per row. The pdfium stride may carry padding and
                        // can differ from destStride, so rows are copied one at a time. Example:
                        // width 300 gives 1200 bytes per row.
                        UIntPtr rowBytes = (UIntPtr)(uint)(width * 4);
                        for (int y = 0; y < height; y++)
                            Native.CopyMemory(dest + (y * destStride), buf + (y * srcStride), rowBytes);
                    }
                    finally { Pdfium.FPDFBitmap_Destroy(bitmap); }
                }
                finally
                {
                    if (_form != IntPtr.Zero) Pdfium.FORM_OnBeforeClosePage(page, _form);
                    Pdfium.FPDF_ClosePage(page);
                    Log.Write("RenderInto: fertig Seite " + index + " in " + work.ElapsedMilliseconds + " ms");
                }
            }
        }

        /// <summary>Rendert die Seite in eine neue 32bpp-Bitmap.</summary>
        public Bitmap RenderPage(int index, int width, int height)
        {
            return RenderPage(index, width, height, 0);
        }

        public Bitmap RenderPage(int index, int width, int height, int rotate)
        {
            // Format32bppRgb ignores the alpha byte, which fits pdfium's BGRA layout after the
            // white fill.
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format32bppRgb);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
            try { RenderInto(index, width, height, data.Scan0, data.Stride, rotate); }
            catch { bmp.UnlockBits(data); bmp.Dispose(); throw; }
            bmp.UnlockBits(data);
            return bmp;
        }

        /// <summary>Rendert in eine von Windows zugeordnete 32bpp-HBITMAP (top-down DIB) fuer den Thumbnail-Handler.</summary>
        public IntPtr RenderPageToHBitmap(int index, int width, int height)
        {
            BITMAPINFOHEADER bmi = new BITMAPINFOHEADER();
            bmi.biSize = 40;
            bmi.biWidth = width;
            // A negative height makes the DIB top-down, the same row order pdfium produces.
            bmi.biHeight = -height; // top-down
            bmi.biPlanes = 1;
            bmi.biBitCount = 32;
            bmi.biCompression = 0; // BI_RGB
            IntPtr bits;
            IntPtr hbitmap = Native.CreateDIBSection(IntPtr.Zero, ref bmi, 0, out bits, IntPtr.Zero, 0);
            if (hbitmap == IntPtr.Zero || bits == IntPtr.Zero) return IntPtr.Zero;
            // A 32-bpp DIB row is always width * 4 bytes, already DWORD-aligned, so no padding
            // needs computing.
            try { RenderInto(index, width, height, bits, width * 4); }
            catch { Native.DeleteObject(hbitmap); throw; }
            return hbitmap;
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Order matters: the form environment must be exited before the document closes, and
            // the FILEACCESS block must outlive the document, since pdfium may call GetBlock until
            // close.
            lock (Pdfium.Lock)
            {
                if (_form != IntPtr.Zero) { Pdfium.FPDFDOC_ExitFormFillEnvironment(_form); _form = IntPtr.Zero; }
                if (_doc != IntPtr.Zero) { Pdfium.FPDF_CloseDocument(_doc); _doc = IntPtr.Zero; }
                if (_formInfo != IntPtr.Zero) { Marshal.FreeHGlobal(_formInfo); _formInfo = IntPtr.Zero; }
                if (_fileAccess != IntPtr.Zero) { Marshal.FreeHGlobal(_fileAccess); _fileAccess = IntPtr.Zero; }
            }
            if (_source != null) { _source.Dispose(); _source = null; }
            // Dropped only after FPDF_CloseDocument, so the callback stays reachable for as long
            // as pdfium could call it.
            _getBlock = null; // Delegate erst nach dem Schliessen des Dokuments freigeben
        }

        private IntPtr _doc = IntPtr.Zero;
        private IntPtr _form = IntPtr.Zero;
        private IntPtr _formInfo = IntPtr.Zero;
        private IntPtr _fileAccess = IntPtr.Zero;
        private BlockSource _source;
        private Pdfium.GetBlockDelegate _getBlock;
        private byte[] _scratch = new byte[65536];
        private bool _disposed;
    }

    internal sealed class RectEventArgs : EventArgs
    {
        public Rectangle Rect;
        public RectEventArgs(Rectangle rect) { Rect = rect; }
    }
}
