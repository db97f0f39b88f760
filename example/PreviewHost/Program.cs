// PreviewHost: does the Windows shell's part for the preview handler and no more. It creates
// PdfPreviewHandler and drives it only through what the shell uses: the site, an initialisation
// (file, shell item or stream), the visuals, SetWindow/SetRect/DoPreview/Unload, the focus and
// key calls, or the thumbnail provider.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using LandeLia;

namespace PreviewHost
{
    /// <summary>
    /// Main acts as the shell for a preview. It parses the arguments, creates the handler, sets a
    /// Frame as its site and picks one of three initialisations. It then passes the form's colours
    /// and font, and once the form is shown it attaches the preview to the form's window. Thumbnail
    /// is a separate path that creates no form.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Image.FromHbitmap leaves the GDI bitmap handle open, so the HBITMAP that GetThumbnail
        /// hands to the caller must be freed with DeleteObject.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for the host form and its message
        /// handling.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // The thumbnail form is the only one with four arguments. cx is parsed as an unsigned
            // size, so a non-numeric or negative value makes uint.Parse throw.
            if (args.Length == 4 && args[0] == "--thumbnail") return Thumbnail(uint.Parse(args[1]), Path.GetFullPath(args[2]), args[3]);
            // Valid calls are one argument (a file, using file initialisation) or two arguments
            // starting with --item or --stream. Anything else prints the usage and returns 2,
            // which differs from the 1 returned for a refused initialisation.
            if (args.Length != 1 && !(args.Length == 2 && (args[0] == "--item" || args[0] == "--stream")))
            {
                Console.WriteLine("Aufruf: PreviewHost.exe [--item | --stream] <datei.pdf>");
                Console.WriteLine("        PreviewHost.exe --thumbnail <cx> <datei.pdf> <ausgabe.png>");
                return 2;
            }
            // The file is always the last argument. GetFullPath makes a relative path absolute
            // before the handler or ShellItem sees it.
            string file = Path.GetFullPath(args[args.Length - 1]);
            var handler = new PdfPreviewHandler();
            var preview = (IPreviewHandler)handler;
            // The site is set before initialisation and DoPreview, so the handler has a frame for
            // unused keys from the start, and GetSite can later be checked against this same
            // object.
            var frame = new Frame();
            ((IObjectWithSite)handler).SetSite(frame);
            if (args[0] == "--item")
            {
                // ShellItem hands the full path back from GetDisplayName. A COMException from the
                // handler is reported and ends the run with 1.
                try { ((IInitializeWithItem)handler).Initialize(new ShellItem(file), 0); }
                catch (COMException ex)
                {
                    Console.WriteLine("IInitializeWithItem abgelehnt: " + ex.Message);
                    return 1;
                }
            }
            else if (args[0] == "--stream")
                handler.InitializeWithStream(new ByteStream(File.ReadAllBytes(file), Path.GetFileName(file)));
            else
                ((IInitializeWithFile)handler).Initialize(file, 0);

            var form = new Form();
            form.Text = "PreviewHost - " + Path.GetFileName(file);
            form.ClientSize = new Size(640, 800);
            // KeyPreview lets the form see keys before the focused child control, so KeyDown can
            // offer them to the preview through TranslateAccelerator.
            form.KeyPreview = true;
            var visuals = (IPreviewHandlerVisuals)handler;
            // ToColorRef reorders the form's colours into the COLORREF layout that the visuals
            // interface takes.
            visuals.SetBackgroundColor(ToColorRef(form.BackColor));
            visuals.SetTextColor(ToColorRef(form.ForeColor));
            var font = new LOGFONT();
            // LOGFONT takes a negative value for a character height in pixels. Points are
            // converted at 96 pixels per inch, so 8.25 pt gives 8.25·96/72 = 11, and lfHeight is
            // -11.
            font.lfHeight = -(int)Math.Round(form.Font.SizeInPoints * 96 / 72);
            // 700 and 400 are the LOGFONT weights for bold and normal.
            font.lfWeight = form.Font.Bold ? 700 : 400;
            font.lfFaceName = form.Font.Name;
            visuals.SetFont(ref font);

            // Shown runs once the form has a visible window, so SetWindow gets a real parent.
            // DoPreview must follow SetWindow, and the three queries after it print what the
            // handler reports.
            form.Shown += delegate
            {
                RECT rc = ClientRect(form);
                preview.SetWindow(form.Handle, ref rc);
                preview.DoPreview();
                preview.SetFocus();
                try
                {
                    // A COMException from QueryFocus is caught here so the GetWindow and GetSite
                    // checks still run.
                    IntPtr focus;
                    preview.QueryFocus(out focus);
                    Console.WriteLine("QueryFocus: 0x" + focus.ToInt64().ToString("X"));
                }
                catch (COMException ex) { Console.WriteLine("QueryFocus: " + ex.Message); }
                IntPtr hwnd;
                ((IOleWindow)handler).GetWindow(out hwnd);
                Console.WriteLine("GetWindow: 0x" + hwnd.ToInt64().ToString("X") + " im Fenster 0x" + form.Handle.ToInt64().ToString("X"));
                object site;
                Guid iid = typeof(IPreviewHandlerFrame).GUID;
                ((IObjectWithSite)handler).GetSite(ref iid, out site);
                // The test compares references, so the output says the frame only when GetSite
                // returns the very object set earlier. Appending an empty string prints null as
                // empty text.
                Console.WriteLine("GetSite: " + (site == frame ? "der Rahmen" : site + ""));
            };
            // Each resize hands the whole new client rectangle to the preview again.
            form.Resize += delegate
            {
                RECT rc = ClientRect(form);
                preview.SetRect(ref rc);
            };
            form.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                var msg = new MSG();
                msg.hwnd = form.Handle;
                // Only the message and the key code from KeyValue are filled in; lParam and the
                // time stay zero.
                msg.message = 0x0100; // WM_KEYDOWN
                msg.wParam = (IntPtr)e.KeyValue;
                // A result of 0 (S_OK) means the preview used the key, so the form must not handle
                // it again. Any other result leaves the key to the form.
                if (preview.TranslateAccelerator(ref msg) == 0) e.Handled = true;
            };
            // closed ends the polling loop. FormClosed unloads the preview before setting it.
            bool closed = false;
            form.FormClosed += delegate { preview.Unload(); closed = true; };
            // Under Mono every thread with a message loop reads the one X connection; a loop here
            // waiting on it would take the X events that the preview's UI thread waits for while
            // it scrolls. So this thread only looks for its own messages now and then.
            form.Show();
            // Messages are processed about every 15 ms until the form closes, then the process
            // returns 0.
            while (!closed)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(15);
            }
            return 0;
        }

        /// <summary>
        /// Thumbnail uses no site and no window. It only initialises with the path and asks for one
        /// bitmap of size cx.
        /// </summary>
        private static int Thumbnail(uint cx, string file, string output)
        {
            var handler = new PdfPreviewHandler();
            ((IInitializeWithFile)handler).Initialize(file, 0);
            try
            {
                IntPtr hbmp;
                WTS_ALPHATYPE alpha;
                ((IThumbnailProvider)handler).GetThumbnail(cx, out hbmp, out alpha);
                // The bitmap is saved as PNG and disposed before the HBITMAP is deleted.
                using (Image image = Image.FromHbitmap(hbmp))
                {
                    image.Save(output, ImageFormat.Png);
                    Console.WriteLine("Miniaturansicht " + image.Width + "x" + image.Height + " -> " + output);
                }
                DeleteObject(hbmp);
                return 0;
            }
            catch (Exception ex)
            {
                // Any failure, whether from COM, GDI+ or writing the output file, is reported and
                // returns 1.
                Console.WriteLine("GetThumbnail fehlgeschlagen: " + ex.Message);
                return 1;
            }
        }

        /// <summary>
        /// Client coordinates start at 0,0, so Left and Top stay zero and only Right and Bottom
        /// carry the size.
        /// </summary>
        private static RECT ClientRect(Form form)
        {
            var rc = new RECT();
            rc.Right = form.ClientSize.Width;
            rc.Bottom = form.ClientSize.Height;
            return rc;
        }

        private static uint ToColorRef(Color c)
        {
            // COLORREF holds red in the lowest byte (0x00BBGGRR). For example, R 0x99, G 0x66, B
            // 0x33 gives 0x336699.
            return (uint)(c.R | (c.G << 8) | (c.B << 16));
        }
    }

    /// <summary>The shell's frame: keys the preview does not use arrive here.</summary>
    [ComVisible(true)]
    public sealed class Frame : IPreviewHandlerFrame
    {
        public void GetWindowContext(out PREVIEWHANDLERFRAMEINFO pinfo)
        {
            // An empty frame info gives the handler no accelerator table from the frame.
            pinfo = new PREVIEWHANDLERFRAMEINFO();
        }

        public int TranslateAccelerator(ref MSG pmsg)
        {
            // The frame prints the key as a Keys name and answers 1 (S_FALSE), so the handler
            // treats the key as unused by the frame.
            Console.WriteLine("Frame.TranslateAccelerator: " + (Keys)(int)pmsg.wParam);
            return 1; // S_FALSE
        }
    }

    /// <summary>A shell item for a file: only GetDisplayName is used.</summary>
    internal sealed class ShellItem : IShellItem
    {
        private readonly string _path;
        public ShellItem(string path) { _path = path; }
        public void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv) { throw new NotImplementedException(); }
        public void GetParent(out IShellItem ppsi) { throw new NotImplementedException(); }
        /// <summary>
        /// GetDisplayName returns the stored path whatever sigdnName asks for.
        /// </summary>
        public void GetDisplayName(uint sigdnName, out string ppszName) { ppszName = _path; }
    }

    /// <summary>A stream over a file's bytes, the way an e-mail attachment arrives.</summary>
    internal sealed class ByteStream : IStream
    {
        private readonly byte[] _data;
        private readonly string _name;
        private long _position;

        public ByteStream(byte[] data, string name) { _data = data; _name = name; }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            // The read count is clamped between 0 and the bytes left. With 1000 bytes, position
            // 900 and cb 4096, n is 100; at or past the end it is 0.
            int n = (int)Math.Max(0, Math.Min(cb, _data.Length - _position));
            Array.Copy(_data, _position, pv, 0, n);
            _position += n;
            // pcbRead may be a null pointer, so the count is written only when one was given.
            if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n);
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // An origin of 0 counts from the start, 1 from the current position and any other
            // value from the end. Seek(-10, 2) on 1000 bytes gives 990.
            _position = (dwOrigin == 0 ? 0 : dwOrigin == 1 ? _position : _data.Length) + dlibMove;
            if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, _position);
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            // Stat reports only the file name, without a folder, together with the byte count.
            pstatstg.pwcsName = _name;
            pstatstg.cbSize = _data.Length;
            pstatstg.type = 2; // STGTY_STREAM
        }

        /// <summary>
        /// Only Read, Seek and Stat do anything; every other IStream member throws
        /// NotImplementedException.
        /// </summary>
        public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotImplementedException(); }
        public void SetSize(long libNewSize) { throw new NotImplementedException(); }
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotImplementedException(); }
        public void Commit(int grfCommitFlags) { throw new NotImplementedException(); }
        public void Revert() { throw new NotImplementedException(); }
        public void LockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        public void UnlockRegion(long libOffset, long cb, int dwLockType) { throw new NotImplementedException(); }
        public void Clone(out IStream ppstm) { throw new NotImplementedException(); }
    }
}
