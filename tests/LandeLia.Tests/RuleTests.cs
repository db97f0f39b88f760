/*
 * Exercises a PDF preview component end to end with xUnit: opening documents and mapping pdfium
 * error codes to messages, page navigation and zoom limits, mapping redaction drags back to PDF
 * points, the handler's refusal cases, the external launcher and pdfium path resolution. Most UI
 * tests drive the control through the Preview helper, running actions on its UI thread with Ui,
 * Click and Mouse and reading private members with Get and Field. The launcher and pdfium tests
 * rename or create files beside the test assembly and undo those changes in finally blocks.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace LandeLia.Tests
{
    /// <summary>
    /// Tests of PdfDocument.Open against a source that under-delivers, and of the error-message
    /// table.
    /// </summary>
    public class DocumentRules
    {
        /// <summary>Claims the whole file but delivers nothing past <c>cut</c>.</summary>
        private sealed class CutSource : BlockSource
        {
            /// <summary>
            /// Backing bytes, which Length reports in full.
            /// </summary>
            private readonly byte[] _data;
            /// <summary>
            /// Position from which Read returns nothing, even though Length claims more.
            /// </summary>
            private readonly int _cut;
            public CutSource(byte[] data, int cut) { _data = data; _cut = cut; }
            public override long Length { get { return _data.Length; } }
            public override int Read(long position, byte[] buffer, int count)
            {
                // Copies at most up to _cut. With _cut 1000, position 900 and count 4096, n is
                // 100. At or past _cut the difference is zero or negative, and Max clamps n to 0.
                int n = (int)Math.Max(0, Math.Min(count, _cut - position));
                Array.Copy(_data, position, buffer, 0, n);
                return n;
            }
        }

        [Fact]
        public void ShortReadFailsTheOpenInsteadOfShowingPartialData()
        {
            // Only trailing padding is missing: partial data would still open, the short read must not.
            byte[] pdf = TestPdf.Make(2), padded = new byte[pdf.Length + 300];
            // Pads the valid PDF with newline bytes, so the missing tail holds no PDF content.
            Array.Copy(pdf, padded, pdf.Length);
            for (int i = pdf.Length; i < padded.Length; i++) padded[i] = (byte)'\n';
            // Cut at pdf.Length, every real PDF byte is delivered and only the padding is
            // withheld, yet the open must throw.
            Assert.Throws<PdfOpenException>(() => PdfDocument.Open(new CutSource(padded, pdf.Length)));
            // The same bytes delivered in full open as two pages, so the failure above comes from
            // the short read alone.
            using (PdfDocument doc = PdfDocument.Open(new CutSource(padded, padded.Length)))
                Assert.Equal(2, doc.PageCount);
        }

        /// <summary>
        /// Each pdfium error constant maps to one fixed German message.
        /// </summary>
        [Theory]
        [InlineData(Pdfium.FPDF_ERR_FILE, "Die Datei konnte nicht gelesen werden.")]
        [InlineData(Pdfium.FPDF_ERR_FORMAT, "Keine gueltige PDF-Datei.")]
        [InlineData(Pdfium.FPDF_ERR_PASSWORD, "Passwortgeschuetzte PDF-Datei - keine Vorschau moeglich.")]
        [InlineData(Pdfium.FPDF_ERR_SECURITY, "Die Sicherheitseinstellungen der PDF-Datei verhindern die Vorschau.")]
        [InlineData(Pdfium.FPDF_ERR_PAGE, "Die Seite konnte nicht geladen werden.")]
        [InlineData(Pdfium.FPDF_ERR_UNKNOWN, "PDF konnte nicht geoeffnet werden (pdfium-Fehler 1).")]
        public void EachPdfiumErrorCodeGetsItsMessage(uint code, string message)
        {
            Assert.Equal(message, PdfDocument.ErrorMessage(code));
        }
    }

    /// <summary>
    /// Navigation and zoom rules of the preview control, with button states checked after each
    /// change.
    /// </summary>
    public class ViewRules
    {
        [Fact]
        public void GoToClampsAtBothEndsAndTheButtonsFollow()
        {
            using (var p = new Preview(TestPdf.File(3)))
            {
                // A 3-page document has indices 0 to 2, so 99 clamps to the last index, 2.
                p.Ui(() => p.Control.GoTo(99));
                Assert.Equal(2, p.Control.CurrentPage);
                Assert.False(p.Get<Button>("_btnNext").Enabled);
                Assert.True(p.Get<Button>("_btnFirst").Enabled);
                // A negative target clamps to the first page, which disables Prev but leaves Last
                // enabled.
                p.Ui(() => p.Control.GoTo(-4));
                Assert.Equal(0, p.Control.CurrentPage);
                Assert.False(p.Get<Button>("_btnPrev").Enabled);
                Assert.True(p.Get<Button>("_btnLast").Enabled);
            }
        }

        [Fact]
        public void ZoomStaysBetweenFitAndSixTimes()
        {
            using (var p = new Preview(TestPdf.File(1)))
            {
                // Ten clicks exceed the steps needed, so the zoom must stop at exactly 6 and
                // disable the button.
                for (int i = 0; i < 10; i++) p.Click("_btnZoomIn");
                Assert.Equal(6f, p.Control.ZoomFactor);
                Assert.False(p.Get<ActionButton>("_btnZoomIn").Enabled);
                // Zooming out by key lands at 1, the fit level, and disables Zoom Out.
                for (int i = 0; i < 10; i++) p.Ui(() => p.Control.HandleZoomKey(Keys.OemMinus));
                Assert.Equal(1f, p.Control.ZoomFactor);
                Assert.False(p.Get<ActionButton>("_btnZoomOut").Enabled);
            }
        }

        [Fact]
        public void RenderBudgetCapsTheZoom()
        {
            using (var p = new Preview(TestPdf.File(1), 1000, 1300))
            {
                for (int i = 0; i < 9; i++) p.Click("_btnZoomIn");
                long pixels = (long)p.Bitmap.Width * p.Bitmap.Height;
                // The bitmap must finish just under 16 million pixels, so the pixel budget halted
                // the zoom. The message shows the actual count.
                Assert.True(pixels <= 16000000 && pixels > 15000000, pixels.ToString());
                // The cap applies well below the 6x limit.
                Assert.True(p.Control.ZoomFactor < 4f, p.Control.ZoomFactor.ToString());
            }
        }

        [Fact]
        public void CtrlWheelKeepsThePointUnderTheMouse()
        {
            using (var p = new Preview(TestPdf.File(1)))
            {
                var anchor = new Point(150, 120);
                // Reads the page's wheel handler by reflection so it can be invoked without real
                // mouse input.
                var zoomWheel = (MouseEventHandler)Preview.Field(p.Page, "ZoomWheel");
                // From 1.5625x on the image scrolls both ways, so both axes keep the anchor.
                p.Click("_btnZoomIn");
                p.Click("_btnZoomIn");
                for (int i = 0; i < 2; i++)
                {
                    Point o = p.Page.ImageOrigin;
                    // Fractions of the bitmap width and height under the anchor before the step.
                    float fx = (anchor.X - o.X) / (float)p.Bitmap.Width, fy = (anchor.Y - o.Y) / (float)p.Bitmap.Height;
                    // A delta of 120 is one wheel notch, and the positive sign zooms in.
                    p.Ui(() => zoomWheel(p.Page, new MouseEventArgs(MouseButtons.None, 0, anchor.X, anchor.Y, 120)));
                    o = p.Page.ImageOrigin;
                    // After the step, the same fraction of the new bitmap must sit within 2 pixels
                    // of the anchor on each axis.
                    Assert.InRange(anchor.X - o.X - fx * p.Bitmap.Width, -2f, 2f);
                    Assert.InRange(anchor.Y - o.Y - fy * p.Bitmap.Height, -2f, 2f);
                }
                // The values fit steps of 1.25: two clicks give 1.25² = 1.5625, and two more
                // notches give 1.25⁴ ≈ 2.441.
                Assert.Equal(2.441f, p.Control.ZoomFactor, 3);
            }
        }

        [Fact]
        public void NewDocumentStartsAtFitUnrotatedAndNotRedacting()
        {
            using (var p = new Preview(TestPdf.File(2)))
            {
                p.Click("_btnZoomIn");
                p.Click("_btnRotateRight");
                p.Click("_miRedact");
                // Moving to page 1 makes the later reset to page 0 observable.
                p.Click("_btnNext");
                Assert.True(p.Control.RedactMode);
                ((IInitializeWithFile)p.Handler).Initialize(TestPdf.File(3), 0);
                // Reloads through the shell with the new file, which must reset page, zoom,
                // rotation and redaction.
                p.Shell.DoPreview();
                Assert.Equal(3, p.Control.PageCount);
                Assert.Equal(0, p.Control.CurrentPage);
                Assert.Equal(1f, p.Control.ZoomFactor);
                Assert.Equal(0, p.Control.Rotation);
                Assert.False(p.Control.RedactMode);
                // The flag is cleared on both the control and its page.
                Assert.False(p.Page.RedactMode);
            }
        }
    }

    internal static class Redact
    {
        /// <summary>
        /// Compares a comma-separated rectangle string with expected PDF coordinates, within 3
        /// points each.
        /// </summary>
        public static void AssertRect(string rect, float x0, float y0, float x1, float y1)
        {
            // Field 0 is skipped. Fields 1 to 4 hold x0, y0, x1 and y1.
            string[] f = rect.Split(',');
            float[] expected = { x0, y0, x1, y1 };
            for (int i = 0; i < 4; i++)
                Assert.InRange(float.Parse(f[i + 1], CultureInfo.InvariantCulture), expected[i] - 3f, expected[i] + 3f);
        }
    }

    /// <summary>
    /// Redaction tests that locate the drawn blue box by its pixels and drag over it.
    /// </summary>
    public class RedactRules
    {
        // The rendered blue box, in pixels of the page image.
        private static Rectangle BlueBox(Bitmap bmp)
        {
            // Sentinels. With no blue pixel, the result is FromLTRB(MaxValue, MaxValue, 0, 0).
            int x0 = int.MaxValue, y0 = int.MaxValue, x1 = -1, y1 = -1;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                {
                    Color c = bmp.GetPixel(x, y);
                    // Strongly blue pixels with little red or green count as the box.
                    if (c.B > 200 && c.R < 60 && c.G < 60)
                    {
                        x0 = Math.Min(x0, x); y0 = Math.Min(y0, y); x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                    }
                }
            // The +1 makes the edges exclusive, so pixels 10 to 20 give a width of 11.
            return Rectangle.FromLTRB(x0, y0, x1 + 1, y1 + 1);
        }

        [Fact]
        public void RectangleIsTakenBackToPdfPointsForEachRotation()
        {
            using (var p = new Preview(TestPdf.File(1)))
            {
                // After each of the four rotations, dragging over the blue box must give the same
                // PDF rectangle, (50,642) to (250,742).
                for (int rotation = 0; rotation < 4; rotation++)
                {
                    Rectangle box = Rectangle.Empty;
                    // The bitmap is read on the UI thread.
                    p.Ui(() => box = BlueBox(p.Bitmap));
                    Point o = p.Page.ImageOrigin;
                    p.Click("_btnRedact");
                    // ImageOrigin converts bitmap pixels into page control coordinates.
                    p.Mouse("OnMouseDown", o.X + box.Left, o.Y + box.Top);
                    p.Mouse("OnMouseUp", o.X + box.Right, o.Y + box.Bottom);
                    Redact.AssertRect(p.Control.LastRedactRect, 50, 642, 250, 742);
                    p.Click("_btnRotateRight");
                }
            }
        }

        [Fact]
        public void SliverIsNoSelection()
        {
            using (var p = new Preview(TestPdf.File(1)))
            {
                int before = Companion.Lines().Length;
                p.Click("_btnRedact");
                Point o = p.Page.ImageOrigin;
                p.Mouse("OnMouseDown", o.X + 100, o.Y + 100);
                // A drag of zero width and 200 pixels height yields no rectangle and leaves redact
                // mode on.
                p.Mouse("OnMouseUp", o.X + 100, o.Y + 300);
                Assert.Null(p.Control.LastRedactRect);
                Assert.True(p.Control.RedactMode);
                // Waits so that any companion output has time to appear before the line counts are
                // compared.
                System.Threading.Thread.Sleep(500);
                Assert.Equal(before, Companion.Lines().Length);
            }
        }
    }

    public class HandlerRules
    {
        [Fact]
        public void ItemWithoutAFileIsRefused()
        {
            var handler = (IInitializeWithItem)new PdfPreviewHandler();
            // Both a missing path and a nonexistent path raise COMException.
            Assert.Throws<COMException>(() => handler.Initialize(new TestItem(null), 0));
            Assert.Throws<COMException>(() => handler.Initialize(new TestItem("/gibt/es/nicht.pdf"), 0));
        }

        [Fact]
        public void StreamShorterThanItsStatedSizeYieldsTheBytesItHad()
        {
            byte[] pdf = TestPdf.Make(1);
            var handler = new PdfPreviewHandler();
            // The stream claims 5000 more bytes than it holds. The handler must keep exactly the
            // bytes it received.
            handler.InitializeWithStream(new TestStream(pdf, pdf.Length + 5000));
            Assert.Equal(pdf, (byte[])Preview.Field(handler, "_data"));
            // A stated size of 3L << 30, which is 3 GiB, is refused with PdfOpenException.
            Assert.Throws<PdfOpenException>(() => handler.InitializeWithStream(new TestStream(pdf, 3L << 30)));
        }

        [Fact]
        public void ThumbnailFailsForABrokenFileAndForZeroSize()
        {
            string bad = Path.Combine(Path.GetTempPath(), "landelia-tests", "kaputt-thumb.pdf");
            // Writes plain text, so the file is not a PDF.
            File.WriteAllText(bad, "kein PDF");
            IntPtr hbmp;
            WTS_ALPHATYPE alpha;
            var broken = new PdfPreviewHandler();
            ((IInitializeWithFile)broken).Initialize(bad, 0);
            var ex = Assert.Throws<COMException>(() => ((IThumbnailProvider)broken).GetThumbnail(256, out hbmp, out alpha));
            // The COM message equals the FPDF_ERR_FORMAT text from the error table.
            Assert.Equal("Keine gueltige PDF-Datei.", ex.Message);
            var good = new PdfPreviewHandler();
            ((IInitializeWithFile)good).Initialize(TestPdf.File(1), 0);
            // A requested size of 0 is refused even for a valid file.
            Assert.Throws<COMException>(() => ((IThumbnailProvider)good).GetThumbnail(0, out hbmp, out alpha));
        }

        [Fact]
        public void SetWindowWithoutWindowAndGetSiteWithoutSiteFail()
        {
            var handler = new PdfPreviewHandler();
            // The rectangle is non-empty, so only the null window can cause the failure.
            RECT rc = new RECT { Right = 100, Bottom = 100 };
            var ex = Assert.Throws<COMException>(() => ((IPreviewHandler)handler).SetWindow(IntPtr.Zero, ref rc));
            // 0x80004003 is E_POINTER.
            Assert.Equal(unchecked((int)0x80004003), ex.ErrorCode);
            object site;
            Guid iid = typeof(IPreviewHandlerFrame).GUID;
            // No site was ever set, so GetSite must fail.
            Assert.Throws<COMException>(() => ((IObjectWithSite)handler).GetSite(ref iid, out site));
        }
    }

    public class LauncherRules
    {
        [Fact]
        public void MissingApplicationGivesTheNoteAndTheFolderAboveIsSearched()
        {
            string dir = Pdfium.AssemblyDirectory();
            string exe = Path.Combine(dir, "QuadatoPDF.exe"), above = Path.Combine(dir, "..", "QuadatoPDF.exe");
            string calls = Path.Combine(dir, "..", "QuadatoPDF.calls.txt");
            // Renaming the executable aside makes it missing from the assembly folder.
            File.Move(exe, exe + ".weg");
            try
            {
                // When the executable is missing, Start returns a note instead of null.
                Assert.StartsWith("QUADATO PDF wurde nicht gefunden", Launcher.Start("print", "/tmp/a.pdf"));
                // A copy in the parent folder must be found there.
                File.Copy(exe + ".weg", above, true);
                File.Delete(calls);
                // Null means the start succeeded.
                Assert.Null(Launcher.Start("print", "/tmp/a.pdf", "--x 1"));
                Preview.WaitFor(() => File.Exists(calls));
                // Argument order is --action with the verb, then the extra arguments, then the
                // path.
                Assert.Equal("--action print --x 1 /tmp/a.pdf", File.ReadAllText(calls).Trim());
            }
            finally
            {
                // Restores the executable and removes the copy even when an assertion fails.
                File.Move(exe + ".weg", exe);
                File.Delete(above);
            }
        }
    }

    public class PdfiumRules
    {
        [Fact]
        public void SearchTakesPdfiumPathThenBesideThenInternalElseFails()
        {
            // Loads pdfium before the DLL beside the assembly is renamed below.
            Pdfium.EnsureLoaded();
            string dir = Pdfium.AssemblyDirectory();
            string cfg = Path.Combine(dir, "pdfium.path"), own = Path.Combine(dir, "eigen", "libpdfium.so");
            string beside = Path.Combine(dir, "pdfium.dll"), inner = Path.Combine(dir, "_internal", "pypdfium2_raw", "pdfium.dll");
            // ResolvePath is private, so it is reached by reflection.
            MethodInfo resolve = typeof(Pdfium).GetMethod("ResolvePath", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(own));
                File.WriteAllText(own, "");
                // The comment line and the blank line are skipped, and the first listed file that
                // exists wins over later entries.
                File.WriteAllLines(cfg, new[] { "# eigene Kopie", "", "eigen/libpdfium.so", "anderes/pdfium.dll" });
                Assert.Equal(own, resolve.Invoke(null, null));
                File.Delete(cfg);
                // Without pdfium.path, the DLL beside the assembly comes next.
                Assert.Equal(beside, resolve.Invoke(null, null));
                File.Move(beside, beside + ".weg");
                Directory.CreateDirectory(Path.GetDirectoryName(inner));
                File.WriteAllText(inner, "");
                // With the beside DLL renamed away, the _internal copy is used.
                Assert.Equal(inner, resolve.Invoke(null, null));
                File.Delete(inner);
                // Reflection wraps the PdfOpenException in TargetInvocationException.
                var ex = Assert.Throws<TargetInvocationException>(() => resolve.Invoke(null, null));
                Assert.StartsWith("pdfium.dll nicht gefunden. Gesucht: ", Assert.IsType<PdfOpenException>(ex.InnerException).Message);
            }
            finally
            {
                File.Delete(cfg);
                File.Delete(inner);
                // Restores the renamed DLL only if the test got far enough to move it.
                if (File.Exists(beside + ".weg")) File.Move(beside + ".weg", beside);
            }
        }
    }
}
