/*
 * Declares the Win32 structures, one enum and the shell COM interface contracts that the PDF
 * preview handler implements or calls, so the runtime can marshal calls between the host and
 * managed code. Each interface is IUnknown-based with a fixed GUID, so its methods must stay in
 * the native vtable order slot for slot; reordering or inserting a method would make the host land
 * on the wrong member. Structures with sequential layout mirror the native field order. The
 * TranslateAccelerator methods keep PreserveSig so their HRESULT reaches the caller as a plain int
 * instead of an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace LandeLia
{
    // ------------------------------------------------------------------
    // Strukturen und Enums (RECT, FS_SIZEF, PREVIEWHANDLERFRAMEINFO, WTS_ALPHATYPE)
    // ------------------------------------------------------------------
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Edges are in pixels in the parent's coordinates; consumers derive width as Right minus
        /// Left and height as Bottom minus Top.
        /// </summary>
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    public struct FS_SIZEF
    {
        public float width;
        public float height;
    }

    public struct PREVIEWHANDLERFRAMEINFO
    {
        public IntPtr haccel;
        public uint cAccelEntries;
    }

    /// <summary>
    /// ptX and ptY take the place of the native POINT member as two consecutive ints, which keeps
    /// the same memory layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int ptX;
        public int ptY;
    }

    /// <summary>
    /// Unicode LOGFONT as the host hands it to SetFont; the face name holds 32 characters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LOGFONT
    {
        public int lfHeight;
        public int lfWidth;
        public int lfEscapement;
        public int lfOrientation;
        public int lfWeight;
        public byte lfItalic;
        public byte lfUnderline;
        public byte lfStrikeOut;
        public byte lfCharSet;
        public byte lfOutPrecision;
        public byte lfClipPrecision;
        public byte lfQuality;
        public byte lfPitchAndFamily;
        /// <summary>
        /// ByValTStr with SizeConst 32 marshals an inline buffer that includes the terminator, so
        /// face names longer than 31 characters arrive truncated.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string lfFaceName;
    }

    /// <summary>
    /// GetThumbnail reports WTSAT_RGB, telling the shell the returned bitmap carries no alpha
    /// channel.
    /// </summary>
    public enum WTS_ALPHATYPE
    {
        WTSAT_UNKNOWN = 0,
        WTSAT_RGB = 1,
        WTSAT_ARGB = 2
    }

    // ------------------------------------------------------------------
    // Shell/Preview-Handler COM-Vertraege (vtable-Reihenfolge beachten!)
    // ------------------------------------------------------------------
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("8895b1c6-b41f-4c1c-a562-0d564250836f")]
    public interface IPreviewHandler
    {
        void SetWindow(IntPtr hwnd, ref RECT prc);
        void SetRect(ref RECT prc);
        void DoPreview();
        void Unload();
        void SetFocus();
        void QueryFocus(out IntPtr phwnd);
        /// <summary>
        /// Returns the raw HRESULT: the handler answers 0 (S_OK) when it consumed the key and 1
        /// (S_FALSE) to let the host process it.
        /// </summary>
        [PreserveSig]
        int TranslateAccelerator(ref MSG pmsg);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("fec87aaf-35f9-447a-adb7-20234491401a")]
    public interface IPreviewHandlerFrame
    {
        void GetWindowContext(out PREVIEWHANDLERFRAMEINFO pinfo);
        /// <summary>
        /// The handler forwards the frame's HRESULT unchanged when it does not consume a key
        /// itself.
        /// </summary>
        [PreserveSig]
        int TranslateAccelerator(ref MSG pmsg);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("196bf9a5-b346-4ef0-aa1e-5dcdb76768b1")]
    public interface IPreviewHandlerVisuals
    {
        /// <summary>
        /// Colors arrive as COLORREF (0x00BBGGRR) and are converted by FromColorRef in the handler.
        /// </summary>
        void SetBackgroundColor(uint color);
        void SetFont(ref LOGFONT plf);
        void SetTextColor(uint color);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000114-0000-0000-C000-000000000046")]
    public interface IOleWindow
    {
        void GetWindow(out IntPtr phwnd);
        /// <summary>
        /// MarshalAs Bool passes the flag as a 4-byte Win32 BOOL rather than a 1-byte value.
        /// </summary>
        void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("b7d14566-0509-4cce-a71f-0a554233bd9b")]
    public interface IInitializeWithFile
    {
        /// <summary>
        /// grfMode is the STGM access mode requested by the host; the handler does not read it.
        /// </summary>
        void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
    }

    /// <summary>
    /// Only the methods up to GetDisplayName are declared; the later ones are never called.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    public interface IShellItem
    {
        void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
        void GetParent(out IShellItem ppsi);
        /// <summary>
        /// The callee allocates the string and the marshaler converts and frees it; the handler
        /// passes SIGDN_FILESYSPATH so only items with a file-system path yield a value.
        /// </summary>
        void GetDisplayName(uint sigdnName, [MarshalAs(UnmanagedType.LPWStr)] out string ppszName);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841")]
    public interface IInitializeWithItem
    {
        void Initialize(IShellItem psi, uint grfMode);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("fc4801a3-2ba9-11cf-a229-00aa003d7352")]
    public interface IObjectWithSite
    {
        /// <summary>
        /// The site arrives as a raw IUnknown; the handler casts it to IPreviewHandlerFrame, which
        /// performs a QueryInterface.
        /// </summary>
        void SetSite([MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);

        /// <summary>
        /// riid names the interface the caller wants; the handler answers by querying the stored
        /// site for it.
        /// </summary>
        void GetSite(ref Guid riid,
                     [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("e357fccd-a995-4576-b01f-234630154e96")]
    public interface IThumbnailProvider
    {
        /// <summary>
        /// cx is the requested longest edge in pixels; the HBITMAP written to phbmp passes to the
        /// caller, which frees it.
        /// </summary>
        void GetThumbnail(uint cx, out IntPtr phbmp, out WTS_ALPHATYPE pdwAlpha);
    }
}
