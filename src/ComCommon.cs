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
        /// Field order must match the Win32 RECT layout.
        /// </summary>
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    /// <summary>
    /// Layout is sequential by default for structs; the field order is the native order.
    /// </summary>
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
    /// Values must match the native WTS_ALPHATYPE constants.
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
    [Guid("7f73be3f-fb79-493c-a6c7-7ee14e245841")]
    public interface IInitializeWithItem
    {
        /// <summary>
        /// Interface methods must stay in the native vtable order; inserting or reordering breaks
        /// COM calls.
        /// </summary>
        void Initialize(IShellItem psi, uint grfMode);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("fc4801a3-2ba9-11cf-a229-00aa003d7352")]
    public interface IObjectWithSite
    {
        /// <summary>
        /// Marshalled as IUnknown so any site object is accepted and later queried.
        /// </summary>
        void SetSite([MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);

        void GetSite(ref Guid riid,
                     [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
    }

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("e357fccd-a995-4576-b01f-234630154e96")]
    public interface IThumbnailProvider
    {
        /// <summary>
        /// cx is the maximum edge length in pixels; the returned HBITMAP belongs to the caller.
        /// </summary>
        void GetThumbnail(uint cx, out IntPtr phbmp, out WTS_ALPHATYPE pdwAlpha);
    }
}
