/*
 * Each test exercises one feature of the preview through the handler, as the shell would. Most
 * build a Preview on a freshly written PDF, whose using block ends with Unload. They act through
 * the shell interfaces, or through private controls found by reflection and driven on the UI
 * thread. They then check the control's state, the rendered bitmap or the new line in the
 * companion's call file. J09, J13 and J14 work without a window, on the thumbnail provider, the
 * log file and the pdfium loader.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace LandeLia.Tests
{
    /// <summary>One short test a job (J1..J14 of DESIGN.md), through the handler as the shell drives it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Three pages show the label for page one of three, and the control takes the whole
        /// 400×500 SetWindow rectangle. The fitted page fills the client area less 20 pixels in
        /// width or in height, give or take one pixel of rounding.
        /// </summary>
        [Fact]
        public void J01_FilePreviewFitsFirstPageFollowsSetRectAndUnloadClears()
        {
            using (var p = new Preview(TestPdf.File(3)))
            {
                PreviewControl control = p.Control;
                Assert.Equal("Seite 1 von 3", p.Get<Label>("_lblPage").Text);
                Assert.Equal(new Rectangle(0, 0, 400, 500), control.Bounds);
                Size client = p.Page.ClientSize, fitted = p.Bitmap.Size;
                Assert.True(Math.Abs(fitted.Width - (client.Width - 20)) <= 1 || Math.Abs(fitted.Height - (client.Height - 20)) <= 1);

                // SetRect from 10,20 to 310,420 gives bounds at 10,20 of 300×400 (Right minus
                // Left, Bottom minus Top). The narrower re-render arrives later, so WaitFor polls
                // for it.
                RECT rc = new RECT { Left = 10, Top = 20, Right = 310, Bottom = 420 };
                p.Shell.SetRect(ref rc);
                Assert.Equal(new Rectangle(10, 20, 300, 400), control.Bounds);
                Preview.WaitFor(() => p.Bitmap != null && p.Bitmap.Width < fitted.Width);

                // The UI thread is read through two private fields before Unload, so the test can
                // check afterwards that the thread has ended.
                var ui = (System.Threading.Thread)Preview.Field(Preview.Field(p.Handler, "_ui"), "_thread");
                p.Unload();
                Assert.True(control.IsDisposed);
                Assert.False(ui.IsAlive);
                Assert.Null(Preview.Field(p.Handler, "_doc"));
            }
        }

        [Fact]
        public void J02_ShellItemWithFileIsPreviewed()
        {
            // Neither initialisation nor Show happens in the constructor here, so that item
            // initialisation can come first. The source path must then equal what the item
            // returned.
            using (var p = new Preview(null, 0))
            {
                string path = TestPdf.File(2);
                ((IInitializeWithItem)p.Handler).Initialize(new TestItem(path), 0);
                p.Show(400, 500);
                Assert.Equal(2, p.Control.PageCount);
                Assert.Equal(path, p.Control.SourcePath);
            }
        }

        /// <summary>
        /// A stream has no file path, so shrink, protect, print, edit and redact must be disabled
        /// in both the buttons and the menu, while rotation stays enabled. The stated size equals
        /// the real one here.
        /// </summary>
        [Fact]
        public void J03_StreamIsPreviewedWithFileActionsDisabled()
        {
            using (var p = new Preview(null, 0))
            {
                byte[] pdf = TestPdf.Make(2);
                p.Handler.InitializeWithStream(new TestStream(pdf, pdf.Length));
                p.Show(400, 500);
                Assert.Equal(2, p.Control.PageCount);
                Assert.NotNull(p.Page.PageImage);
                Assert.True(p.Get<ActionButton>("_btnRotateLeft").Enabled);
                foreach (string b in new[] { "_btnShrink", "_btnProtect", "_btnPrint", "_btnEdit", "_btnRedact" })
                    Assert.False(p.Get<ActionButton>(b).Enabled, b);
                foreach (string m in new[] { "_miShrink", "_miProtect", "_miPrint", "_miEdit", "_miRedact" })
                    Assert.False(p.Get<ToolStripMenuItem>(m).Enabled, m);
            }
        }

        /// <summary>
        /// Page indices start at 0. Next goes from 0 to 1, End to 2, and a wheel delta of +120 back
        /// to 1. Home through TranslateAccelerator goes to 0 and returns 0, meaning the key was
        /// used. A delta of -120 then goes to 1, which shows as page two of three with the bitmap
        /// rendered for index 1.
        /// </summary>
        [Fact]
        public void J04_PagesThroughButtonsKeysAcceleratorAndWheel()
        {
            using (var p = new Preview(TestPdf.File(3)))
            {
                p.Click("_btnNext");
                Assert.Equal(1, p.Control.CurrentPage);
                p.Ui(() => Preview.Input(p.Page, "OnKeyDown", new KeyEventArgs(Keys.End)));
                Assert.Equal(2, p.Control.CurrentPage);
                p.Mouse("OnMouseWheel", 100, 100, 120);
                Assert.Equal(1, p.Control.CurrentPage);
                var msg = new MSG { message = 0x0100, wParam = (IntPtr)(int)Keys.Home };
                Assert.Equal(0, p.Shell.TranslateAccelerator(ref msg));
                Assert.Equal(0, p.Control.CurrentPage);
                p.Mouse("OnMouseWheel", 100, 100, -120);
                Assert.Equal(1, p.Control.CurrentPage);
                Assert.Equal("Seite 2 von 3", p.Get<Label>("_lblPage").Text);
                Assert.Equal(1, p.Get<int>("_bitmapIndex"));
            }
        }

        /// <summary>
        /// Each step multiplies or divides the zoom by 1.25. The button gives 1.25, then the key
        /// and the menu give 1.5625 and 1.953125, and zoom out returns to 1.5625. A double-click
        /// resets the factor to 1, restores the fitted bitmap width and removes the scroll bars.
        /// </summary>
        [Fact]
        public void J05_ZoomsByButtonKeyAndMenuAndDoubleClickFits()
        {
            using (var p = new Preview(TestPdf.File(1)))
            {
                int fit = p.Bitmap.Width;
                p.Click("_btnZoomIn");
                Assert.Equal(1.25f, p.Control.ZoomFactor, 3);
                Assert.True(p.Bitmap.Width > fit && p.Page.Scrollable);
                p.Ui(() => p.Control.HandleZoomKey(Keys.Oemplus));
                p.Click("_miZoomIn");
                Assert.Equal(1.953f, p.Control.ZoomFactor, 3);
                p.Click("_btnZoomOut");
                Assert.Equal(1.5625f, p.Control.ZoomFactor, 3);
                p.Ui(() => Preview.Input(p.Page, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 50, 50, 0)));
                Assert.Equal(1f, p.Control.ZoomFactor);
                Assert.Equal(fit, p.Bitmap.Width);
                Assert.False(p.Page.Scrollable);
            }
        }

        /// <summary>
        /// The test PDF page is portrait. Rotate right adds one quarter turn and yields a landscape
        /// bitmap; rotate left twice then gives 1-1-1, which is 3 modulo 4.
        /// </summary>
        [Fact]
        public void J06_RotatesByQuarterTurns()
        {
            using (var p = new Preview(TestPdf.File(1)))
            {
                Assert.True(p.Bitmap.Height > p.Bitmap.Width);
                p.Click("_btnRotateRight");
                Assert.Equal(1, p.Control.Rotation);
                Assert.True(p.Bitmap.Width > p.Bitmap.Height);
                p.Click("_miRotateLeft");
                p.Click("_btnRotateLeft");
                Assert.Equal(3, p.Control.Rotation);
            }
        }

        /// <summary>
        /// A file name with a space checks that the path reaches the companion quoted, since the
        /// companion prints such arguments in quotes. Edit and the brand label start it with no
        /// action at all.
        /// </summary>
        [Fact]
        public void J07_FileActionsStartTheCompanionApplication()
        {
            string path = TestPdf.File(1, "mit leerzeichen.pdf");
            using (var p = new Preview(path))
            {
                var expected = new[]
                {
                    Tuple.Create("_btnShrink", "--action shrink "), Tuple.Create("_miProtect", "--action encrypt "),
                    Tuple.Create("_btnPrint", "--action print "), Tuple.Create("_btnEdit", ""), Tuple.Create("_lblBrand", "")
                };
                foreach (var e in expected)
                {
                    // The line count is taken again before each click, so each entry must produce
                    // exactly the next new line.
                    int before = Companion.Lines().Length;
                    p.Click(e.Item1);
                    Assert.Equal(e.Item2 + "\"" + path + "\"", Companion.Started(before));
                }
            }
        }

        /// <summary>
        /// Image pixels are PDF points times the render scale, with y measured from the top. The
        /// box at y 50..150 from the bottom therefore lies at 642..742 from the top of the 792 pt
        /// page. The drag runs from the lower right to the upper left corner, so the rectangle must
        /// be normalised to come out as 50,642 to 250,742 again.
        /// </summary>
        [Fact]
        public void J08_DraggedRectangleStartsRedactionInPdfPoints()
        {
            string path = TestPdf.File(1);
            using (var p = new Preview(path))
            {
                p.Click("_btnRedact");
                Assert.True(p.Page.RedactMode);
                Point o = p.Page.ImageOrigin;
                float s = p.Get<float>("_renderScale");
                int before = Companion.Lines().Length;
                // The blue box: x 50..250, y 642..742 from the top of the 792 pt page.
                p.Mouse("OnMouseDown", o.X + (int)Math.Round(250 * s), o.Y + (int)Math.Round(742 * s));
                p.Mouse("OnMouseMove", o.X + (int)Math.Round(150 * s), o.Y + (int)Math.Round(700 * s));
                // While the mouse moves, the panel exposes a non-empty rectangle. Redact mode must
                // end after the one rectangle has been sent.
                Rectangle drag = p.Page.DragRect;
                Assert.False(drag.IsEmpty);
                p.Mouse("OnMouseUp", o.X + (int)Math.Round(50 * s), o.Y + (int)Math.Round(642 * s));
                string line = Companion.Started(before);
                Assert.StartsWith("--action redact --rect 0,", line);
                Assert.EndsWith(" " + path, line);
                Redact.AssertRect(p.Control.LastRedactRect, 50, 642, 250, 742);
                Assert.False(p.Control.RedactMode);
            }
        }

        /// <summary>
        /// With cx 256 the page's long side becomes 256 pixels and the width becomes 612·256/792 ≈
        /// 197.8, so 198. Pixel 40,225 lies in the box (about 16..81 by 207..240 pixels), and
        /// 20,150 lies above the text on white paper.
        /// </summary>
        [Fact]
        public void J09_ThumbnailIsFirstPageScaledToCx()
        {
            var handler = new PdfPreviewHandler();
            string path = TestPdf.File(2);
            ((IInitializeWithFile)handler).Initialize(path, 0);
            IntPtr hbmp;
            WTS_ALPHATYPE alpha;
            ((IThumbnailProvider)handler).GetThumbnail(256, out hbmp, out alpha);
            // The shell may release the handler without Unload, so the file must be closed already.
            new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
            using (var image = (Bitmap)Image.FromHbitmap(hbmp))
            {
                Assert.Equal(new Size(198, 256), image.Size);
                Color box = image.GetPixel(40, 225), paper = image.GetPixel(150, 20);
                Assert.True(box.B > 200 && box.R < 60 && box.G < 60, box.ToString());
                Assert.True(paper.R > 240 && paper.G > 240 && paper.B > 240, paper.ToString());
            }
            // The thumbnail has no alpha channel. The caller owns the HBITMAP, so the test must
            // delete it.
            Assert.Equal(WTS_ALPHATYPE.WTSAT_RGB, alpha);
            Assert.True(Native.DeleteObject(hbmp));
        }

        [Fact]
        public void J10_HostColoursReachTheControl()
        {
            using (var p = new Preview(TestPdf.File(1)))
            {
                var visuals = (IPreviewHandlerVisuals)p.Handler;
                // COLORREF 0x00336699 has red 0x99, green 0x66 and blue 0x33. ToArgb compares
                // plain values, whether or not the colour is a named one.
                visuals.SetBackgroundColor(0x00336699);
                visuals.SetTextColor(0x00010203);
                Assert.Equal(Color.FromArgb(0x99, 0x66, 0x33).ToArgb(), p.Control.BackColor.ToArgb());
                Assert.Equal(Color.FromArgb(0x99, 0x66, 0x33).ToArgb(), p.Page.BackColor.ToArgb());
                Assert.Equal(Color.FromArgb(3, 2, 1).ToArgb(), p.Page.ForeColor.ToArgb());
            }
        }

        [Fact]
        public void J11_SiteWindowFocusAndUnusedKeysGoToTheFrame()
        {
            using (var p = new Preview(TestPdf.File(2)))
            {
                // Before any site is set, an unused F5 returns 1. After SetSite the same key is
                // passed to the frame and recorded there, and the frame's 1 comes back.
                var f5 = new MSG { message = 0x0100, wParam = (IntPtr)(int)Keys.F5 };
                Assert.Equal(1, p.Shell.TranslateAccelerator(ref f5));
                var frame = new TestFrame();
                ((IObjectWithSite)p.Handler).SetSite(frame);
                object site;
                Guid iid = typeof(IPreviewHandlerFrame).GUID;
                ((IObjectWithSite)p.Handler).GetSite(ref iid, out site);
                Assert.Same(frame, site);

                IntPtr hwnd, focus;
                ((IOleWindow)p.Handler).GetWindow(out hwnd);
                // GetWindow must return the control's window, while focus lands on the page panel
                // so that its keys work.
                Assert.Equal(p.Control.Handle, hwnd);
                p.Shell.SetFocus();
                p.Shell.QueryFocus(out focus);
                Assert.Equal(p.Page.Handle, focus);

                Assert.Equal(1, p.Shell.TranslateAccelerator(ref f5));
                Assert.Equal(new[] { (int)Keys.F5 }, frame.Keys.ToArray());
                // ContextSensitiveHelp must fail with exactly this COM error code.
                var ex = Assert.Throws<COMException>(() => ((IOleWindow)p.Handler).ContextSensitiveHelp(true));
                Assert.Equal(unchecked((int)0x80004001), ex.ErrorCode);
            }
        }

        [Fact]
        public void J12_NotAPdfShowsAMessageInstead()
        {
            // A text file with a .pdf name must give the message instead of a page and leave the
            // file actions disabled.
            string path = Path.Combine(Path.GetTempPath(), "landelia-tests", "kaputt.pdf");
            File.WriteAllText(path, "kein PDF");
            using (var p = new Preview(path))
            {
                Assert.Equal("Keine gueltige PDF-Datei.", p.Page.Message);
                Assert.Null(p.Page.PageImage);
                Assert.False(p.Get<ActionButton>("_btnShrink").Enabled);
            }
        }

        [Fact]
        public void J13_LogGoesToTheProfileAndIsEmptiedPast2MiB()
        {
            // The log lives in the user profile. Its content is saved first and written back in
            // finally, whatever the test outcome.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "AppData", "LocalLow", "QUADATO", "logs", "explorer_preview.log");
            string marker = "Testzeile " + Guid.NewGuid();
            Log.Write(marker);
            string saved = File.ReadAllText(path);
            Assert.Contains(marker, saved);
            try
            {
                // One character over 2 MiB puts the file past the limit. Resetting the private
                // _header flag makes the next Write start the file again with its header line.
                File.WriteAllText(path, new string('x', 2 * 1024 * 1024 + 1));
                typeof(Log).GetField("_header", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                Log.Write(marker);
                string now = File.ReadAllText(path);
                Assert.True(now.Length < 1000);
                Assert.Contains("==== LandeLia geladen in", now);
            }
            finally { File.WriteAllText(path, saved); }
        }

        [Fact]
        public void J14_PdfiumIsLoadedFromBesideTheAssembly()
        {
            // EnsureLoaded must record the path it loaded pdfium from, and that path must be the
            // handler assembly's own folder.
            Pdfium.EnsureLoaded();
            Assert.Equal(Path.Combine(Pdfium.AssemblyDirectory(), "pdfium.dll"), Pdfium.LoadedFrom);
        }
    }
}
