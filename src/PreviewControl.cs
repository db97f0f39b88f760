/*
 * Shows one PDF page at a time inside a WinForms user control: a navigation toolbar, a wrapping
 * action bar and one shared context menu all drive a page panel, and every change of page,
 * rotation, zoom or size ends in RenderCurrent, which asks the PdfDocument for a bitmap and hands
 * it to the panel. The view state (page index, quarter-turn rotation, zoom factor) is kept beside
 * the state of the last bitmap rendered, so a render can be skipped when nothing changed and
 * forced when something did. A rectangle dragged in redact mode is converted from bitmap pixels
 * back to unrotated page points and passed with the file path to Launcher.Start, like the other
 * file actions, which need a path on disk and are disabled without one. Without a document,
 * navigation, zoom and rotation return at once, and with no document or no pages the panel shows
 * the message passed to SetDocument.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace LandeLia
{
    // The preview proper: a toolbar with page navigation and context actions, and a page area
    // that renders the current page to a Bitmap and paints it.
    internal sealed class PreviewControl : UserControl
    {
        private const long MaxRenderPixels = 16000000;                 // ~4K x 4K; above that a page is rendered smaller

        // --- zoom ----------------------------------------------------------------------------

        private const float ZoomMin = 1.0f;                            // "Einpassen" - never below fit
        /// <summary>
        /// Upper bound applied by SetZoom; with ZoomStep 1.25 a ninth step from fit would give
        /// about 7.45, so it stops at 6.
        /// </summary>
        private const float ZoomMax = 6.0f;
        /// <summary>
        /// Each zoom step multiplies or divides the current factor by this, so the steps are
        /// geometric: 1, 1.25, 1.5625, 1.95 and so on.
        /// </summary>
        private const float ZoomStep = 1.25f;

        internal static readonly Color Brand = Color.FromArgb(58, 80, 120);

        private readonly Panel _toolbar = new Panel();
        private readonly Button _btnFirst;
        private readonly Button _btnPrev;
        private readonly Label _lblPage = new Label();
        private readonly Button _btnNext;
        private readonly Button _btnLast;
        private readonly ActionButton _btnRotateLeft;
        private readonly ActionButton _btnRotateRight;
        private readonly ActionButton _btnShrink;
        private readonly ActionButton _btnProtect;
        private readonly ActionButton _btnPrint;
        private readonly ActionButton _btnEdit;
        private readonly ActionButton _btnRedact;
        /// <summary>
        /// The two zoom buttons sit in the toolbar, not in the action bar, so ApplyScale fits them
        /// separately.
        /// </summary>
        private readonly ActionButton _btnZoomIn;
        private readonly ActionButton _btnZoomOut;
        private readonly Label _lblBrand = new Label();

        private readonly ToolStripMenuItem _miRotateLeft;
        private readonly ToolStripMenuItem _miRotateRight;
        private readonly ToolStripMenuItem _miShrink;
        private readonly ToolStripMenuItem _miProtect;
        private readonly ToolStripMenuItem _miPrint;
        private readonly ToolStripMenuItem _miEdit;
        private readonly ToolStripMenuItem _miZoomIn;
        private readonly ToolStripMenuItem _miZoomOut;
        private readonly ToolStripMenuItem _miFit;
        private readonly ToolStripMenuItem _miRedact;

        /// <summary>
        /// The scrollable page surface: it holds the bitmap given by SetImage and raises the wheel,
        /// fit and rectangle events handled in the constructor.
        /// </summary>
        private readonly PagePanel _page = new PagePanel();
        /// <summary>
        /// Debounces resizing: OnResize restarts it, so a render happens only 120 ms after the last
        /// size change.
        /// </summary>
        private readonly Timer _resizeTimer = new Timer();
        private readonly ToolTip _tips = new ToolTip();
        private readonly FlowLayoutPanel _actions = new FlowLayoutPanel();
        private readonly ContextMenuStrip _menu = new ContextMenuStrip();

        private float _zoom = ZoomMin;                                 // ZoomMin = Einpassen
        private float _renderScale;                                    // render pixels per document point, last render
        /// <summary>
        /// Mirrored into the page panel, the toolbar button and the menu check by ToggleRedact, the
        /// only method that flips it.
        /// </summary>
        private bool _redactMode;

        // The rectangle the user just drew, in page points, as "page,x0,y0,x1,y1".
        public string LastRedactRect;
        /// <summary>
        /// Together with _bitmapRotation and _bitmapIndex this describes the bitmap currently
        /// shown; -1 means none, which makes the cache test in RenderCurrent fail and forces a
        /// fresh render.
        /// </summary>
        private float _bitmapZoom = -1f;

        private int _rotation;                                         // clockwise quarter turns, 0..3
        private int _bitmapRotation = -1;

        private string _sourcePath;                                    // null for archive entries / attachments
        private PdfDocument _doc;
        /// <summary>
        /// Zero-based page index; the toolbar label and the log show it plus one, while the redact
        /// rectangle string uses it as is.
        /// </summary>
        private int _index;
        private int _bitmapIndex = -1;
        private Bitmap _bitmap;
        /// <summary>
        /// Text the page panel shows when there is no document or no page, supplied by SetDocument.
        /// </summary>
        private string _message;

        // DPI scaling factor derived from the control's device dpi.
        private float _scale = 1f;

        /// <summary>
        /// Raised by GoTo after the page has been rendered; SetDocument's reset to the first page
        /// does not raise it.
        /// </summary>
        public event EventHandler PageChanged;

        public PreviewControl()
        {
            Name = "landeLia";
            BackColor = Color.White;
            ForeColor = Color.Black;
            Font = new Font("Segoe UI", 9f);
            DoubleBuffered = true;

            _btnFirst = MakeButton("btnFirst", NavButton.Glyph.First, "Erste Seite (Pos1)");
            _btnPrev = MakeButton("btnPrev", NavButton.Glyph.Prev, "Vorherige Seite (Bild auf / Pfeil links)");
            _btnNext = MakeButton("btnNext", NavButton.Glyph.Next, "Naechste Seite (Bild ab / Pfeil rechts)");
            _btnLast = MakeButton("btnLast", NavButton.Glyph.Last, "Letzte Seite (Ende)");
            // GoTo clamps its argument, so Prev on the first page or Next on the last stays in
            // range.
            _btnFirst.Click += delegate { GoTo(0); };
            _btnPrev.Click += delegate { GoTo(_index - 1); };
            _btnNext.Click += delegate { GoTo(_index + 1); };
            _btnLast.Click += delegate { GoTo(PageCount - 1); };

            _lblPage.Name = "lblPage";
            _lblPage.AutoSize = false;
            _lblPage.TextAlign = ContentAlignment.MiddleCenter;
            // Key handlers are attached to every focusable part so navigation and zoom keys work
            // wherever focus sits.
            _lblPage.KeyDown += OnAnyKeyDown;

            _lblBrand.Name = "lblBrand";
            _lblBrand.AutoSize = true;
            _lblBrand.Text = "QUADATO PDF";
            _lblBrand.ForeColor = Brand;
            _lblBrand.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _lblBrand.Cursor = Cursors.Hand;
            // Passes a null action to Launcher.Start, the same call the Edit button and menu item
            // make.
            _lblBrand.Click += delegate { Launch(null); };
            _lblBrand.MouseEnter += delegate { var old = _lblBrand.Font; _lblBrand.Font = new Font("Segoe UI", 9f, FontStyle.Bold | FontStyle.Underline); if (_lblBrand.Font != old) old.Dispose(); };
            _lblBrand.MouseLeave += delegate { var old = _lblBrand.Font; _lblBrand.Font = new Font("Segoe UI", 9f, FontStyle.Bold); if (_lblBrand.Font != old) old.Dispose(); };
            _tips.SetToolTip(_lblBrand, "In QUADATO PDF oeffnen");

            // The toolbar zoom buttons pass no anchor, so SetZoom zooms around the centre of the
            // page area.
            _btnZoomOut = MakeAction("btnZoomOut", ActionButton.Glyph.ZoomOut, "Ansicht verkleinern", "Strg+Minus oder Strg+Mausrad",
                delegate { Zoom(1f / ZoomStep, Point.Empty, false); });
            _btnZoomIn = MakeAction("btnZoomIn", ActionButton.Glyph.ZoomIn, "Ansicht vergroessern", "Strg+Plus oder Strg+Mausrad; Doppelklick auf die Seite = einpassen",
                delegate { Zoom(ZoomStep, Point.Empty, false); });

            _btnRotateLeft = MakeAction("btnRotateLeft", ActionButton.Glyph.RotateLeft, "Links drehen", "Ansicht um 90 Grad nach links drehen (nur in der Vorschau)", delegate { Rotate(-1); });
            _btnRotateRight = MakeAction("btnRotateRight", ActionButton.Glyph.RotateRight, "Rechts drehen", "Ansicht um 90 Grad nach rechts drehen (nur in der Vorschau)", delegate { Rotate(1); });
            _btnShrink = MakeAction("btnShrink", ActionButton.Glyph.Shrink, "Verkleinern", "Datei in QUADATO PDF verkleinern", delegate { Launch("shrink"); });
            _btnProtect = MakeAction("btnProtect", ActionButton.Glyph.Protect, "Schuetzen", "Datei in QUADATO PDF mit Passwort schuetzen", delegate { Launch("encrypt"); });
            _btnPrint = MakeAction("btnPrint", ActionButton.Glyph.Print, "Drucken", "Datei in QUADATO PDF drucken", delegate { Launch("print"); });
            // Redact does not change anything here; it switches the page panel into drag mode, and
            // OnRectDrawn hands the finished rectangle on.
            _btnRedact = MakeAction("btnRedact", ActionButton.Glyph.Redact, "Schwaerzen", "Bereich auf der Seite ziehen - die Schwaerzung wird in QUADATO PDF markiert und dort bestaetigt", delegate { ToggleRedact(); });
            _btnEdit = MakeAction("btnEdit", ActionButton.Glyph.Edit, "In QUADATO PDF bearbeiten", "Datei in QUADATO PDF oeffnen", delegate { Launch(null); });

            // The actions of the open file live in a bar of their own, not next to the page
            // navigation.
            _actions.Name = "actions";
            _actions.Dock = DockStyle.Top;
            // Grow downwards instead of sideways: docked to the top the bar takes the full width
            // and wraps its buttons onto further rows.
            _actions.AutoSize = true;
            _actions.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _actions.FlowDirection = FlowDirection.LeftToRight;
            _actions.WrapContents = true;
            _actions.BackColor = Color.FromArgb(243, 243, 243);
            _actions.Controls.Add(_btnRotateLeft);
            _actions.Controls.Add(_btnRotateRight);
            _actions.Controls.Add(_btnShrink);
            _actions.Controls.Add(_btnProtect);
            _actions.Controls.Add(_btnPrint);
            _actions.Controls.Add(_btnRedact);
            _actions.Controls.Add(_btnEdit);
            // Draws a one-pixel separator line along the bottom edge of the action bar.
            _actions.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Color.FromArgb(215, 215, 215)))
                    e.Graphics.DrawLine(pen, 0, _actions.Height - 1, _actions.Width, _actions.Height - 1);
            };

            // The context menu repeats the toolbar.
            _miRotateLeft = MakeMenuItem("Links drehen", delegate { Rotate(-1); });
            _miRotateRight = MakeMenuItem("Rechts drehen", delegate { Rotate(1); });
            _miShrink = MakeMenuItem("Verkleinern", delegate { Launch("shrink"); });
            _miProtect = MakeMenuItem("Schuetzen", delegate { Launch("encrypt"); });
            _miPrint = MakeMenuItem("Drucken", delegate { Launch("print"); });
            _miEdit = MakeMenuItem("In QUADATO PDF bearbeiten", delegate { Launch(null); });
            _miZoomIn = MakeMenuItem("Vergroessern", delegate { Zoom(ZoomStep, Point.Empty, false); });
            _miZoomOut = MakeMenuItem("Verkleinern (Ansicht)", delegate { Zoom(1f / ZoomStep, Point.Empty, false); });
            _miFit = MakeMenuItem("Einpassen", delegate { SetZoom(ZoomMin, Point.Empty, false); });
            // Unlike the toolbar button, this item only switches redact mode on; choosing it while
            // active leaves it active.
            _miRedact = MakeMenuItem("Bereich schwaerzen...", delegate { if (!_redactMode) ToggleRedact(); });
            _menu.Name = "previewMenu";
            _menu.Items.AddRange(new ToolStripItem[] {
                _miRotateLeft, _miRotateRight, new ToolStripSeparator(),
                _miZoomIn, _miZoomOut, _miFit, new ToolStripSeparator(),
                _miShrink, _miProtect, _miPrint, _miRedact, new ToolStripSeparator(),
                _miEdit });
            // One menu instance serves the page, the toolbar and the action bar, so the enabling
            // done in UpdateToolbar covers all three.
            _page.ContextMenuStrip = _menu;
            _toolbar.ContextMenuStrip = _menu;
            _actions.ContextMenuStrip = _menu;

            _toolbar.Name = "toolbar";
            _toolbar.Dock = DockStyle.Top;
            _toolbar.BackColor = Color.FromArgb(243, 243, 243);
            _toolbar.Controls.Add(_btnFirst);
            _toolbar.Controls.Add(_btnPrev);
            _toolbar.Controls.Add(_lblPage);
            _toolbar.Controls.Add(_btnNext);
            _toolbar.Controls.Add(_btnLast);
            _toolbar.Controls.Add(_btnZoomOut);
            _toolbar.Controls.Add(_btnZoomIn);
            _toolbar.Controls.Add(_lblBrand);
            // Re-laid out on every toolbar resize, which keeps the brand label pinned to the right
            // edge.
            _toolbar.Resize += delegate { LayoutToolbar(); };
            _toolbar.Paint += delegate(object s, PaintEventArgs e)
            {
                using (var pen = new Pen(Color.FromArgb(215, 215, 215)))
                    e.Graphics.DrawLine(pen, 0, _toolbar.Height - 1, _toolbar.Width, _toolbar.Height - 1);
            };

            _page.Dock = DockStyle.Fill;
            _page.BackColor = Color.White;
            _page.KeyDown += OnAnyKeyDown;
            // Scroll wheel pages, Strg+wheel zooms - the same convention as desktop PDF viewers.
            _page.PageWheel += delegate(object s, MouseEventArgs e)
            {
                // Wheel down (negative delta) goes to the next page, wheel up to the previous one;
                // GoTo clamps at both ends.
                if (e.Delta < 0) GoTo(_index + 1);
                else if (e.Delta > 0) GoTo(_index - 1);
            };
            _page.ZoomWheel += delegate(object s, MouseEventArgs e)
            {
                // Ctrl+wheel zooms about the mouse position, so the page point under the cursor
                // stays in place.
                Zoom(e.Delta > 0 ? ZoomStep : 1f / ZoomStep, e.Location, true);
            };
            // Returns to fit zoom about the centre, the same as the Fit menu item.
            _page.FitRequested += delegate { SetZoom(ZoomMin, Point.Empty, false); };
            _page.RectDrawn += OnRectDrawn;

            // Page first, then the action bar: WinForms docks in reverse of the order the controls
            // were added, and Fill must win the space the bar does not take.
            Controls.Add(_page);
            Controls.Add(_actions);
            Controls.Add(_toolbar);
            KeyDown += OnAnyKeyDown;

            _resizeTimer.Interval = 120;
            _resizeTimer.Tick += delegate
            {
                _resizeTimer.Stop();
                // Passes force as false, so the render is skipped when the bitmap already has the
                // size the new client area calls for.
                RenderCurrent(false);
            };

            // First pass at the default dpi; OnHandleCreated runs it again once a window handle
            // exists.
            ApplyScale();
        }

        private Button MakeButton(string name, NavButton.Glyph glyph, string tip)
        {
            // Created as a NavButton but returned as Button, which is all the layout and enabling
            // code uses.
            var b = new NavButton(glyph);
            b.Name = name;
            b.KeyDown += OnAnyKeyDown;
            _tips.SetToolTip(b, tip);
            return b;
        }

        private ActionButton MakeAction(string name, ActionButton.Glyph glyph, string label, string tip, EventHandler onClick)
        {
            var b = new ActionButton(name, glyph, label);
            b.Click += onClick;
            b.KeyDown += OnAnyKeyDown;
            // The tooltip joins the label and the hint with a dash.
            _tips.SetToolTip(b, label + " - " + tip);
            return b;
        }

        private static ToolStripMenuItem MakeMenuItem(string text, EventHandler onClick)
        {
            var mi = new ToolStripMenuItem(text);
            mi.Click += onClick;
            return mi;
        }

        public int Rotation { get { return _rotation; } }
        public string SourcePath { get { return _sourcePath; } }
        public float ZoomFactor { get { return _zoom; } }
        public bool RedactMode { get { return _redactMode; } }

        // `anchor` is where the user is looking (the mouse over the page); the page point under it
        // stays put.
        private void Zoom(float factor, Point anchor, bool hasAnchor)
        {
            // Relative zoom: the factor multiplies the current zoom and SetZoom clamps the result.
            SetZoom(_zoom * factor, anchor, hasAnchor);
        }

        private void SetZoom(float target, Point anchor, bool hasAnchor)
        {
            if (_doc == null || PageCount == 0) return;
            // Clamps to 1..6, then ignores a change under 0.001, so repeated presses at a limit
            // neither re-render nor move the scroll position.
            target = Math.Max(ZoomMin, Math.Min(ZoomMax, target));
            if (Math.Abs(target - _zoom) < 0.001f) return;

            // fx and fy are the anchor's position as a fraction of the bitmap's width and height,
            // measured from the image origin and clamped to 0..1; with no bitmap the centre 0.5 is
            // used. Example: anchor x 300, origin 10 and width 580 give fx 0.5.
            float fx = 0.5f, fy = 0.5f;
            if (!hasAnchor) anchor = new Point(_page.ClientSize.Width / 2, _page.ClientSize.Height / 2);
            if (_page.PageImage != null)
            {
                Point o = _page.ImageOrigin;
                fx = Math.Max(0f, Math.Min(1f, (float)(anchor.X - o.X) / Math.Max(1, _page.PageImage.Width)));
                fy = Math.Max(0f, Math.Min(1f, (float)(anchor.Y - o.Y) / Math.Max(1, _page.PageImage.Height)));
            }

            _zoom = target;
            // The fractions must be taken before this call, since RenderCurrent replaces the
            // bitmap and changes its size.
            RenderCurrent(true);

            // Keep the anchor fixed: the scroll position of an AutoScroll panel is its negated
            // origin.
            if (_page.PageImage != null && _page.Scrollable)
            {
                // The same fraction of the new bitmap is placed back under the anchor. Continuing
                // the example at zoom 1.25 with new width 725: desiredX = 300 - 362 = -62, so
                // scroll X is 10 + 62 = 72, the image starts at -62 and its midpoint lands at 300
                // again.
                int inset = (int)(10 * _scale);
                int desiredX = anchor.X - (int)(fx * _page.PageImage.Width);
                int desiredY = anchor.Y - (int)(fy * _page.PageImage.Height);
                _page.AutoScrollPosition = new Point(Math.Max(0, inset - desiredX), Math.Max(0, inset - desiredY));
            }
            // Refreshes the zoom button and menu states for the new factor.
            UpdateToolbar();
        }

        public void ToggleRedact()
        {
            // Each toggle clears any half-drawn drag rectangle and syncs the cursor, the toolbar
            // button and the menu check.
            _redactMode = !_redactMode;
            _page.RedactMode = _redactMode;
            _page.Cursor = _redactMode ? Cursors.Cross : Cursors.Default;
            _page.DragRect = Rectangle.Empty;
            _btnRedact.Checked = _redactMode;
            _miRedact.Checked = _redactMode;
            _page.Invalidate();
        }

        // The drawn rectangle is in screen pixels; the redaction is defined in PDF points, so it is
        // translated with the render scale and the current rotation.
        private void OnRectDrawn(object sender, RectEventArgs e)
        {
            // _renderScale is set only by a successful render, so zero means no bitmap has been
            // shown yet.
            if (_doc == null || _page.PageImage == null || _renderScale <= 0f) return;
            Rectangle s = e.Rect;
            SizeF pts = _doc.GetPageSize(_index);
            float scale = _renderScale;
            // Pixels divided by the render scale give points in the rotated view; ViewToPage turns
            // those into unrotated page points.
            PointF p0 = ViewToPage(s.Left / scale, s.Top / scale, pts);
            PointF p1 = ViewToPage(s.Right / scale, s.Bottom / scale, pts);
            // Rotation can swap which corner has the smaller coordinates, so min and max reorder
            // the corners before each edge is clamped to the page box.
            float x0 = Math.Max(0f, Math.Min(p0.X, p1.X));
            float y0 = Math.Max(0f, Math.Min(p0.Y, p1.Y));
            float x1 = Math.Min(pts.Width, Math.Max(p0.X, p1.X));
            float y1 = Math.Min(pts.Height, Math.Max(p0.Y, p1.Y));
            if (x1 - x0 < 1f || y1 - y0 < 1f) return;   // a click or a sliver is not a selection

            // Invariant culture keeps a dot as the decimal mark; page index 2 with corners 10,20.5
            // and 200,300 gives 2,10.00,20.50,200.00,300.00, with the page index zero-based.
            string rect = string.Format(CultureInfo.InvariantCulture, "{0},{1:0.00},{2:0.00},{3:0.00},{4:0.00}",
                _index, x0, y0, x1, y1);
            LastRedactRect = rect;
            // Redact mode ends after one rectangle, whether or not the file can be handed on.
            if (_redactMode) ToggleRedact();

            // LastRedactRect is already set here, so it can still be read when there is no path to
            // pass it with.
            if (string.IsNullOrEmpty(_sourcePath))
            {
                ShowNote("Schwaerzen braucht die Datei auf der Festplatte - fuer Anhaenge oder Archivinhalte bitte die Datei zuerst speichern.");
                return;
            }
            Log.Write("Schwaerzen: Seite " + (_index + 1) + " Rechteck " + rect + " (Ansicht gedreht " + (_rotation * 90) + ")");
            // A non-null return from Launcher.Start is shown to the user as a note.
            string err = Launcher.Start("redact", _sourcePath, "--rect " + rect);
            if (err != null) ShowNote(err);
        }

        // The viewer shows the page rotated; the rectangle was drawn on that rotated image, so it
        // is taken back into the unrotated page's point space here.
        private PointF ViewToPage(float vx, float vy, SizeF pts)
        {
            // Inverse of the render rotation. For a page of width W and height H, rotation 1 maps
            // view (vx, vy) to (vy, H - vx), so view (0,0) becomes (0, H); rotation 2 mirrors both
            // axes; rotation 3 gives (W - vy, vx).
            switch (_rotation)
            {
                case 1: return new PointF(vy, pts.Height - vx);
                case 2: return new PointF(pts.Width - vx, pts.Height - vy);
                case 3: return new PointF(pts.Width - vy, vx);
                default: return new PointF(vx, vy);
            }
        }

        public void SetSource(string path)
        {
            // An empty path is stored as null, and the toolbar is refreshed so the file actions
            // follow the new path.
            _sourcePath = string.IsNullOrEmpty(path) ? null : path;
            UpdateToolbar();
        }

        public void Rotate(int delta)
        {
            if (_doc == null) return;
            // Adds 4 before the second modulo because C# keeps the sign of the dividend: from 0
            // with delta -1, -1 % 4 is -1, plus 4 gives 3, and 3 % 4 stays 3.
            _rotation = (((_rotation + delta) % 4) + 4) % 4;
            // Rotation is view-only; the bitmap is rebuilt with the new quarter turns, and odd
            // turns swap its width and height.
            RenderCurrent(true);
        }

        private void Launch(string action)
        {
            // Every file action needs a path; without one the user gets a note instead of a
            // launch.
            if (string.IsNullOrEmpty(_sourcePath))
            {
                ShowNote("Diese Funktion braucht die Datei auf der Festplatte - fuer Anhaenge oder Archivinhalte bitte die Datei zuerst speichern.");
                return;
            }
            string err = Launcher.Start(action, _sourcePath);
            if (err != null) ShowNote(err);
        }

        private void ShowNote(string text)
        {
            // If the message box itself fails, the note goes to the log instead of throwing out of
            // a click handler.
            try { MessageBox.Show(this, text, "QUADATO PDF", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { Log.Write("Hinweis: " + text + " (" + ex.Message + ")"); }
        }

        // ---- scaling ---------------------------------------------------------

        private void ApplyScale()
        {
            // Falls back to 96 dpi when reading fails and never scales below 1: 144 dpi gives 1.5
            // and a 51 px toolbar, 72 dpi stays at 1.
            int dpi = 96;
            try { dpi = ReadDeviceDpi(); } catch { }
            _scale = Math.Max(1f, dpi / 96f);

            _toolbar.Height = (int)(34 * _scale);
            _actions.Padding = new Padding((int)(8 * _scale), (int)(5 * _scale), (int)(4 * _scale), (int)(3 * _scale));
            // Only ActionButton children are fitted here; the zoom buttons sit in the toolbar and
            // are fitted just after.
            foreach (Control c in _actions.Controls)
            {
                ActionButton ab = c as ActionButton;
                if (ab != null) ab.Fit(_scale);
            }
            _btnZoomIn.Fit(_scale);
            _btnZoomOut.Fit(_scale);
            // Layout has to follow the fitting, since it places the zoom buttons by their Width
            // and Height.
            LayoutToolbar();
        }

        // On its own, so that a runtime without Control.DeviceDpi (Mono) fails this call inside
        // ApplyScale's try, not the compilation of ApplyScale itself.
        private int ReadDeviceDpi() { return DeviceDpi; }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Re-applies scaling now that the handle exists, so the dpi of the actual window is
            // used.
            ApplyScale();
        }

        private void LayoutToolbar()
        {
            // At scale 1 the buttons are 30 x 24 with gap 4 from x 8: First at 8, Prev at 42, the
            // 110-wide page label at 76, Next at 190, Last at 224, then a triple gap puts zoom-out
            // at 266.
            int btn = (int)(24 * _scale);
            int w = (int)(30 * _scale);
            int gap = (int)(4 * _scale);
            int midY = Math.Max(0, (_toolbar.Height - btn) / 2);
            int x = (int)(8 * _scale);
            _btnFirst.SetBounds(x, midY, w, btn); x += w + gap;
            _btnPrev.SetBounds(x, midY, w, btn); x += w + gap;
            _lblPage.SetBounds(x, midY, (int)(110 * _scale), btn); x += (int)(110 * _scale) + gap;
            _btnNext.SetBounds(x, midY, w, btn); x += w + gap;
            _btnLast.SetBounds(x, midY, w, btn); x += w + gap * 3;
            int by = Math.Max(0, (_toolbar.Height - _btnZoomOut.Height) / 2);
            _btnZoomOut.Location = new Point(x, by); x += _btnZoomOut.Width + gap;
            _btnZoomIn.Location = new Point(x, by); x += _btnZoomIn.Width;
            // Right-aligned 10 px (scaled) from the edge, but never left of the zoom-in button; on
            // a narrow toolbar it starts just after it and may run past the edge.
            _lblBrand.Location = new Point(Math.Max(x + gap, _toolbar.Width - _lblBrand.Width - (int)(10 * _scale)),
                Math.Max(0, (_toolbar.Height - _lblBrand.Height) / 2));
        }

        // ---- keyboard navigation ---------------------------------------------

        private void OnAnyKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Alt) return;   // Alt+Links/Rechts is not ours
            // Ctrl goes to the zoom keys, everything else to navigation; a key is suppressed only
            // when a handler accepted it, so other keys still reach the focused control.
            if (e.Control)
            {
                if (HandleZoomKey(e.KeyCode)) { e.Handled = true; e.SuppressKeyPress = true; }
            }
            else
            {
                if (HandleNavigationKey(e.KeyCode)) { e.Handled = true; e.SuppressKeyPress = true; }
            }
        }

        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Dialog-key processing sees arrows, Home, End and the page keys before the base class
            // uses them to move focus; returning true consumes them. No Ctrl and no Alt navigates,
            // Ctrl without Alt zooms, and Shift blocks neither.
            if ((keyData & (Keys.Control | Keys.Alt)) == 0 && HandleNavigationKey(keyData & Keys.KeyCode))
                return true;
            if ((keyData & Keys.Control) != 0 && (keyData & Keys.Alt) == 0 && HandleZoomKey(keyData & Keys.KeyCode))
                return true;
            return base.ProcessDialogKey(keyData);
        }

        // Strg+Plus/Minus/0 - "0" returns to Einpassen.
        public bool HandleZoomKey(Keys key)
        {
            // Returns false without a document so the key falls through to normal processing.
            if (_doc == null) return false;
            switch (key)
            {
                case Keys.Oemplus:
                case Keys.Add:
                    Zoom(ZoomStep, Point.Empty, false); break;
                case Keys.OemMinus:
                case Keys.Subtract:
                    Zoom(1f / ZoomStep, Point.Empty, false); break;
                // Both the main-row 0 and the keypad 0 return to fit.
                case Keys.D0:
                case Keys.NumPad0:
                    SetZoom(ZoomMin, Point.Empty, false); break;
                default:
                    return false;
            }
            return true;
        }

        public bool HandleNavigationKey(Keys key)
        {
            if (_doc == null) return false;
            switch (key)
            {
                // Bild ab / Pfeil rechts & runter = naechste, Bild auf / Pfeil links & hoch = vorherige
                case Keys.PageDown: case Keys.Right: case Keys.Down:
                    // GoTo clamps, so Next on the last page stays there and renders nothing new
                    // while its bitmap is current.
                    GoTo(_index + 1);
                    return true;
                case Keys.PageUp: case Keys.Left: case Keys.Up:
                    GoTo(_index - 1);
                    return true;
                case Keys.Home: // Pos1
                    GoTo(0);
                    return true;
                case Keys.End:
                    GoTo(PageCount - 1);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Zero without a document, so it can be read at any time.
        /// </summary>
        public int PageCount => _doc != null ? _doc.PageCount : 0;
        public int CurrentPage => _index;

        public void FocusPage()
        {
            _page.Focus();
        }

        // Colours and the page font come in from the preview host.
        public void ApplyVisuals(Color background, Color text, Font font)
        {
            // Both this control and the page panel take the colours; a null font leaves the
            // current fonts in place.
            BackColor = background;
            _page.BackColor = background;
            ForeColor = text;
            _page.ForeColor = text;
            if (font != null) { _page.Font = font; _lblPage.Font = font; }
            _page.Invalidate();
        }

        // ---- document --------------------------------------------------------

        public void SetDocument(PdfDocument doc, string message)
        {
            // Drops the old bitmap before the document changes, then resets the view to the first
            // page, no rotation and fit zoom, and leaves redact mode.
            DropBitmap();
            _doc = doc;
            _message = message;
            _index = 0;
            _rotation = 0;
            _zoom = ZoomMin;
            if (_redactMode) ToggleRedact();
            UpdateToolbar();
            RenderCurrent(true);
        }

        public void GoTo(int index)
        {
            if (_doc == null) return;
            if (index < 0) index = 0;
            if (index > PageCount - 1) index = PageCount - 1;
            // Clamps to 0..PageCount-1 and returns early only when the page is current and its
            // bitmap shown; after a failed render _bitmapIndex is -1, so going to the same page
            // again retries.
            if (index == _index && _bitmapIndex == _index) return;
            _index = index;
            UpdateToolbar();
            RenderCurrent(true);
            // Also raised when the target equals the current page but a re-render was needed.
            if (PageChanged != null) PageChanged(this, EventArgs.Empty);
        }

        private void UpdateToolbar()
        {
            // has means a document with at least one page; real additionally requires a source
            // path.
            bool has = _doc != null && PageCount > 0;
            _lblPage.Text = has ? string.Format("Seite {0} von {1}", _index + 1, PageCount) : "";
            _btnFirst.Enabled = has && _index > 0;
            _btnPrev.Enabled = has && _index > 0;
            _btnNext.Enabled = has && _index < PageCount - 1;
            _btnLast.Enabled = has && _index < PageCount - 1;
            // Rotating the preview is purely visual, so it works for archive entries and
            // attachments too; the file actions need a path to act on.
            bool real = has && !string.IsNullOrEmpty(_sourcePath);
            _btnRotateLeft.Enabled = has;
            _btnRotateRight.Enabled = has;
            _btnShrink.Enabled = real;
            _btnProtect.Enabled = real;
            _btnPrint.Enabled = real;
            _btnEdit.Enabled = real;
            _miRotateLeft.Enabled = has;
            _miRotateRight.Enabled = has;
            _miShrink.Enabled = real;
            _miProtect.Enabled = real;
            _miPrint.Enabled = real;
            _miEdit.Enabled = real;
            // Zoom buttons disable at the limits with a 0.001 tolerance, matching SetZoom's
            // no-change test; the Fit item follows zoom-out since both do nothing at fit.
            _btnZoomIn.Enabled = has && _zoom < ZoomMax - 0.001f;
            _btnZoomOut.Enabled = has && _zoom > ZoomMin + 0.001f;
            _miZoomIn.Enabled = _btnZoomIn.Enabled;
            _miZoomOut.Enabled = _btnZoomOut.Enabled;
            _miFit.Enabled = _btnZoomOut.Enabled;
            // Redacting needs the file itself - without a path there is nothing to write back.
            _btnRedact.Enabled = real;
            _miRedact.Enabled = real;
            // Losing the path, for example through SetSource with null, also ends redact mode.
            if (!real && _redactMode) ToggleRedact();
        }

        private void DropBitmap()
        {
            // Clear the bitmap from the page panel first - disposing an Image a control is
            // drawing from is fatal.
            int inset = (int)(10 * _scale);
            _page.SetImage(null, inset);
            if (_bitmap != null) { _bitmap.Dispose(); _bitmap = null; }
            // Resetting these makes the next RenderCurrent render even for the same page, rotation
            // and zoom.
            _bitmapIndex = -1;
            _bitmapRotation = -1;
            _bitmapZoom = -1f;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Only with a document; restarting the timer on each resize collapses a drag-resize
            // into one render.
            if (_doc != null)
            {
                _resizeTimer.Stop();
                _resizeTimer.Start();
            }
        }

        private void RenderCurrent(bool force)
        {
            // No document or no pages: drop any bitmap and show the stored message instead.
            if (_doc == null || PageCount == 0)
            {
                DropBitmap();
                _page.Message = _message;
                _page.Invalidate();
                return;
            }

            // At fit zoom the scroll extent is cleared before ClientSize is read, so scrollbars
            // left from a zoomed view take no space from the fit computation.
            if (_zoom <= ZoomMin + 0.001f) _page.AutoScrollMinSize = Size.Empty;
            Size client = _page.ClientSize;
            int inset = (int)(10 * _scale);
            // With less than 4 px inside the insets the current bitmap is left as it is instead of
            // rendering a tiny page.
            if (client.Width - 2 * inset < 4 || client.Height - 2 * inset < 4) return;   // minimised

            SizeF size = _doc.GetPageSize(_index);
            // Odd quarter turns swap width and height so the fit uses the rotated shape.
            if (_rotation % 2 == 1) size = new SizeF(size.Height, size.Width);
            // The fit scale fits the page into the area inside the inset.
            float fit = Math.Min((client.Width - 2 * inset) / size.Width, (client.Height - 2 * inset) / size.Height);
            // Example: client 620 x 820 with inset 10 leaves 600 x 800; a 600 x 900 point page
            // gives fit = min(1.0, 0.889) = 0.889, so at zoom 1 the bitmap is 533 x 800.
            float scale = fit * _zoom;
            int w = Math.Max(1, (int)Math.Round(size.Width * scale));
            int h = Math.Max(1, (int)Math.Round(size.Height * scale));
            // A very large zoom can outrun MaxRenderPixels. Cap the zoom to the budget first, and
            // only as a last resort shrink the rendered pixels.
            if ((long)w * h > MaxRenderPixels && _zoom > ZoomMin)
            {
                // Pixel count grows with the square of the zoom, so the square root of budget over
                // count scales it: 5000 x 4000 = 20M gives sqrt(0.8) = 0.894 and zoom 6 becomes
                // about 5.37. _zoom itself is lowered, so later renders and the toolbar use the
                // capped value.
                double capped = Math.Sqrt(MaxRenderPixels / ((double)w * h));
                _zoom = Math.Max(ZoomMin, (float)(_zoom * capped));
                scale = fit * _zoom;
                w = Math.Max(1, (int)Math.Round(size.Width * scale));
                h = Math.Max(1, (int)Math.Round(size.Height * scale));
            }
            if ((long)w * h > MaxRenderPixels)
            {
                // Last resort when even fit zoom exceeds the budget or rounding leaves it just
                // above: shrink the pixels directly and recompute the scale from the final width,
                // so _renderScale matches the bitmap for OnRectDrawn.
                double k = Math.Sqrt(MaxRenderPixels / ((double)w * h));
                w = Math.Max(1, (int)(w * k));
                h = Math.Max(1, (int)(h * k));
                scale = (float)w / size.Width;
            }
            // Without force, a bitmap with the same page, rotation, zoom and pixel size is kept;
            // this is the resize timer's path.
            if (!force && _bitmap != null && _bitmapIndex == _index && _bitmapRotation == _rotation
                && Math.Abs(_bitmapZoom - _zoom) < 0.0005f && _bitmap.Width == w && _bitmap.Height == h) return;

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // The new page is rendered before the old bitmap is dropped; if RenderPage throws,
                // the catch drops the old bitmap and shows the error in its place.
                Bitmap bmp = _doc.RenderPage(_index, w, h, _rotation);
                DropBitmap();
                _bitmap = bmp;
                _bitmapIndex = _index;
                _bitmapRotation = _rotation;
                _bitmapZoom = _zoom;
                // Set only here, on success, together with the bitmap it describes.
                _renderScale = scale;
                _page.Message = null;
                _page.SetImage(_bitmap, inset);
                Log.Write("Seite " + (_index + 1) + " gerendert " + w + "x" + h + (_rotation != 0 ? " gedreht " + (_rotation * 90) : "")
                    + (_zoom > ZoomMin + 0.001f ? " zoom " + _zoom.ToString("0.00", CultureInfo.InvariantCulture) : "")
                    + " in " + sw.ElapsedMilliseconds + " ms");
            }
            catch (Exception ex)
            {
                DropBitmap();
                _page.Message = "Seite konnte nicht dargestellt werden: " + ex.Message;
                Log.Write("Render-Fehler: " + ex);
            }
            _page.Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer, the tooltip and the context menu are not in Controls, so they are
                // disposed here; DropBitmap detaches the bitmap from the panel before disposing
                // it.
                _resizeTimer.Dispose();
                _tips.Dispose();
                _menu.Dispose();
                DropBitmap();
            }
            base.Dispose(disposing);
        }
    }
}
