/*
 * Provides the helpers the preview tests build on. TestPdf writes small, fully valid PDFs by hand
 * into a shared temporary folder. Preview drives a real PdfPreviewHandler in the shell's order
 * (initialise, then SetWindow on one static host form, then DoPreview), reads private fields by
 * reflection and runs input on the control's UI thread through Invoke. Dispose unloads the preview
 * after giving the Mono loop a main form. Companion reads the lines the companion application
 * appends for each start, and the three COM fakes record keys, refuse a path or misreport a size.
 * Parallel runs are switched off because the host form, temporary files and call file are shared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LandeLia.Tests
{
    /// <summary>Small PDFs for the tests: US Letter pages with "Seite n" and a blue box at 50,50-250,150 (PDF points).</summary>
    internal static class TestPdf
    {
        /// <summary>
        /// Objects are numbered in order. Object 1 is the catalog, object 2 the page tree, page i
        /// is object 3+2i with its content stream at 4+2i, and the font comes last at 3+2·pages.
        /// With two pages that gives pages 3 and 5, contents 4 and 6, and font 7.
        /// </summary>
        public static byte[] Make(int pages)
        {
            var objs = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>" };
            var kids = new StringBuilder();
            for (int i = 0; i < pages; i++) kids.Append(3 + 2 * i).Append(" 0 R ");
            objs.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>");
            for (int i = 0; i < pages; i++)
            {
                // The MediaBox is 612×792 points. The font reference points ahead to the last
                // object, which is added after the loop.
                objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents " + (4 + 2 * i) + " 0 R /Resources << /Font << /F1 " + (3 + 2 * pages) + " 0 R >> >> >>");
                // The content fills a blue rectangle at x 50..250 and y 50..150 (measured from the
                // page bottom), then writes black text. /Length uses the string length, which
                // equals the byte count because the text is ASCII.
                string s = "0 0 1 rg 50 50 200 100 re f 0 g BT /F1 48 Tf 100 600 Td (Seite " + (i + 1) + ") Tj ET";
                objs.Add("<< /Length " + s.Length + " >>\nstream\n" + s + "\nendstream");
            }
            objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objs.Count; i++)
            {
                // Each object's offset is its position in the StringBuilder. This equals its byte
                // offset only because everything is ASCII and encoded as such.
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            // The xref table has one entry more than there are objects, because entry 0 is the
            // free list head. Each entry is a ten-digit offset, so every row has the fixed width
            // the format needs.
            pdf.Append("xref\n0 ").Append(objs.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("D10")).Append(" 00000 n \n");
            // startxref carries the position of the xref keyword recorded just before it was
            // written.
            pdf.Append("trailer\n<< /Size ").Append(objs.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        public static string File(int pages, string name = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "landelia-tests");
            Directory.CreateDirectory(dir);
            // Files with the same page count and no name share one path, so each call overwrites
            // the earlier file.
            string path = Path.Combine(dir, name ?? pages + "-seiten.pdf");
            System.IO.File.WriteAllBytes(path, Make(pages));
            return path;
        }
    }

    /// <summary>
    /// The shell's part: a host window, then SetWindow and DoPreview on the real handler, which
    /// creates PreviewControl on its own UI thread. Dispose unloads.
    /// </summary>
    internal sealed class Preview : IDisposable
    {
        /// <summary>
        /// A single 1100×1400 host form serves as parent for every Preview. It is created on the
        /// first use of Host.
        /// </summary>
        private static Form _host;
        public readonly PdfPreviewHandler Handler = new PdfPreviewHandler();

        /// <summary>
        /// A null path skips initialisation and a width of 0 skips Show, so a test can initialise
        /// through an item or a stream and then call Show itself.
        /// </summary>
        public Preview(string path, int width = 400, int height = 500)
        {
            if (path != null) ((IInitializeWithFile)Handler).Initialize(path, 0);
            if (width > 0) Show(width, height);
        }

        public static IntPtr Host
        {
            get
            {
                if (_host == null) { _host = new Form(); _host.ClientSize = new System.Drawing.Size(1100, 1400); }
                return _host.Handle;
            }
        }

        public IPreviewHandler Shell { get { return Handler; } }
        /// <summary>
        /// The control is taken from the handler's private field. Unload checks it for null before
        /// switching to the UI thread.
        /// </summary>
        public PreviewControl Control { get { return (PreviewControl)Field(Handler, "_control"); } }
        public PagePanel Page { get { return Get<PagePanel>("_page"); } }
        public System.Drawing.Bitmap Bitmap { get { return Get<System.Drawing.Bitmap>("_bitmap"); } }

        public void Show(int width, int height)
        {
            // The rectangle runs from 0,0 to width,height in the host's client area. SetWindow
            // must come before DoPreview.
            RECT rc = new RECT { Right = width, Bottom = height };
            Shell.SetWindow(Host, ref rc);
            Shell.DoPreview();
        }

        // Mono posts the WM_QUIT of Application.ExitThread to the thread that first opened the
        // display unless the loop has a main form. A hidden one, given just before Unload (it stops
        // the loop's timers), lets Unload end the UI thread as on Windows; a loop left running
        // would steal the wake-ups of the next test's Invoke.
        private static void GiveLoopAMainForm()
        {
            // MWFThread exists only in Mono's Windows Forms. Elsewhere the lookup returns null and
            // nothing is done.
            Type thread = typeof(Application).GetNestedType("MWFThread", BindingFlags.NonPublic);
            if (thread == null) return;
            const BindingFlags any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            object current = thread.GetProperty("Current", any).GetValue(null, null);
            var context = (ApplicationContext)thread.GetProperty("Context", any).GetValue(current, null);
            // An existing main form is kept.
            if (context.MainForm != null) return;
            var form = new Form();
            // Reading Handle creates the form's window on this UI thread before the form becomes
            // the loop's main form.
            IntPtr handle = form.Handle;
            context.MainForm = form;
        }

        public T Get<T>(string field) { return (T)Field(Control, field); }

        public static object Field(object o, string name)
        {
            // GetField searches the object's runtime type for public or private instance fields.
            // An unknown name makes GetField return null, so the GetValue call throws.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
        }

        /// <summary>Runs on the control's UI thread, as the control's own events do.</summary>
        public void Ui(Action action)
        {
            // Invoke blocks until the action has run on the UI thread, so assertions that follow
            // see its effects. An exception from the action is thrown again here.
            Control.Invoke((MethodInvoker)delegate { action(); });
        }

        public void Click(string field)
        {
            Ui(delegate
            {
                object o = Field(Control, field);
                // Tool strip items and buttons go through PerformClick. Any other control, such as
                // a label, gets its protected OnClick called directly.
                if (o is ToolStripItem) ((ToolStripItem)o).PerformClick();
                else if (o is Button) ((Button)o).PerformClick();
                else Input((Control)o, "OnClick", EventArgs.Empty);
            });
        }

        /// <summary>Calls a protected On... method of a control, as Windows Forms does for input.</summary>
        public static void Input(Control target, string method, EventArgs e)
        {
            // The method is found by name among the instance methods of the target's type,
            // including protected ones inherited from Control.
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, new object[] { e });
        }

        public void Mouse(string method, int x, int y, int delta = 0)
        {
            // Every simulated mouse event reports the left button and a click count of 1. delta is
            // used only by wheel events.
            Ui(delegate { Input(Page, method, new MouseEventArgs(MouseButtons.Left, 1, x, y, delta)); });
        }

        public static void WaitFor(Func<bool> condition)
        {
            // The condition is polled every 50 ms for up to 15 seconds, then asserted once more,
            // so a timeout fails the test instead of hanging it.
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < 15000) Thread.Sleep(50);
            Assert.True(condition());
        }

        public void Unload()
        {
            // The main form is given on the control's UI thread, and only when a control exists,
            // before the shell's Unload.
            if (Control != null) Ui(GiveLoopAMainForm);
            Shell.Unload();
        }

        public void Dispose() { Unload(); }
    }

    /// <summary>The companion application's stand-in writes each start to this file beside itself.</summary>
    internal static class Companion
    {
        /// <summary>
        /// The companion application writes this file beside itself, and the tests expect it in the
        /// handler assembly's folder.
        /// </summary>
        public static readonly string Calls = Path.Combine(Pdfium.AssemblyDirectory(), "QuadatoPDF.calls.txt");

        public static string[] Lines()
        {
            // A missing file counts as no starts yet.
            return System.IO.File.Exists(Calls) ? System.IO.File.ReadAllLines(Calls) : new string[0];
        }

        /// <summary>Waits for the start after <paramref name="before"/> lines and returns its line.</summary>
        public static string Started(int before)
        {
            // before is the line count taken before the action, so the first new line sits at that
            // index.
            Preview.WaitFor(() => Lines().Length > before);
            return Lines()[before];
        }
    }

    [ComVisible(true)]
    public sealed class TestFrame : IPreviewHandlerFrame
    {
        /// <summary>
        /// Keys records the key code of every message the handler passes on. The result 1 tells the
        /// handler the frame did not use the key.
        /// </summary>
        public readonly List<int> Keys = new List<int>();
        public void GetWindowContext(out PREVIEWHANDLERFRAMEINFO pinfo) { pinfo = new PREVIEWHANDLERFRAMEINFO(); }
        public int TranslateAccelerator(ref MSG pmsg) { Keys.Add(pmsg.wParam.ToInt32()); return 1; }
    }

    internal sealed class TestItem : IShellItem
    {
        private readonly string _path;
        public TestItem(string path) { _path = path; }
        public void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv) { throw new NotImplementedException(); }
        public void GetParent(out IShellItem ppsi) { throw new NotImplementedException(); }
        public void GetDisplayName(uint sigdnName, out string ppszName)
        {
            // A null path makes GetDisplayName fail with a COMException, like an item that has no
            // file-system path.
            if (_path == null) throw new COMException("kein Dateisystempfad", unchecked((int)0x80070057));
            ppszName = _path;
        }
    }

    /// <summary>A stream over bytes whose Stat may claim another size, as a broken source could.</summary>
    internal sealed class TestStream : IStream
    {
        private readonly byte[] _data;
        /// <summary>
        /// Stat reports _statedSize instead of the real byte count, so a test can make the two
        /// differ.
        /// </summary>
        private readonly long _statedSize;
        private long _position;

        public TestStream(byte[] data, long statedSize) { _data = data; _statedSize = statedSize; }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            // The same clamping as in ByteStream: n lies between 0 and the bytes left. Read writes
            // the count through pcbRead without checking it for null.
            int n = (int)Math.Max(0, Math.Min(cb, _data.Length - _position));
            Array.Copy(_data, _position, pv, 0, n);
            _position += n;
            Marshal.WriteInt32(pcbRead, n);
        }

        /// <summary>
        /// The position becomes dlibMove whatever the origin, and no new position is reported back.
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition) { _position = dlibMove; }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            // The name is fixed, and the size is the stated one rather than the data length.
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { pwcsName = "anhang.pdf", cbSize = _statedSize };
        }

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
