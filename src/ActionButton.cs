/*
 * Draws a flat toolbar button entirely by hand: a vector glyph in a square at the left edge and,
 * except for the two zoom glyphs, a text label beside it. Hover, checked, enabled and focus
 * changes each call Invalidate, so OnPaint rebuilds the look from the current state every time.
 * Fit must be called with the dpi scale to size the button. DrawGlyph draws every symbol in units
 * of s around the square's centre, so the glyphs scale with the button height.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LandeLia
{
    /// <summary>
    /// ActionButton: Drehen, Verkleinern, Schuetzen, Drucken, Schwaerzen, Bearbeiten und Zoom -
    /// selbstgezeichnet wie NavButton (Symbol plus Beschriftung), keine externen Assets.
    /// Zustaende: normal, Hover, Disabled, Fokus, gedrueckt (Checked).
    /// </summary>
    internal sealed class ActionButton : Button
    {
        /// <summary>
        /// Edit is handled by the default branch of DrawGlyph, so any value without its own case is
        /// drawn as the pencil.
        /// </summary>
        public enum Glyph { ZoomOut, ZoomIn, RotateLeft, RotateRight, Shrink, Protect, Print, Redact, Edit }
        private readonly Glyph _glyph;
        private readonly string _label;
        private bool _hover;
        private bool _checked;

        public ActionButton(string name, Glyph glyph, string label)
        {
            Name = name;
            _glyph = glyph;
            _label = label;
            AccessibleName = label;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            // With UserPaint set, OnPaint draws the whole button, and double buffering keeps hover
            // repaints from flickering.
            SetStyle(ControlStyles.UserPaint
                             | ControlStyles.AllPaintingInWmPaint
                             | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            TabStop = true;
        }

        /// <summary>Drawn pressed, e.g. while redact mode is armed.</summary>
        public bool Checked
        {
            get { return _checked; }
            // Invalidating here makes the pressed look show at once, without waiting for a hover
            // or focus change.
            set { _checked = value; Invalidate(); }
        }

        // The zoom buttons sit in the page toolbar and show their glyph only; the tooltip names them.
        private bool GlyphOnly
        {
            get { return _glyph == Glyph.ZoomIn || _glyph == Glyph.ZoomOut; }
        }

        /// <summary>Sizes the button for the dpi scale: 24*scale high, glyph plus label wide.</summary>
        public void Fit(float scale)
        {
            // Example: at scale 1.5, h is 36, so a zoom button is 36x36. A labelled button adds
            // the label's measured width plus a 9 px gap. The measurement uses the current Font,
            // so Fit must be called again if the font changes.
            int h = (int)(24 * scale);
            int w = h;
            if (!GlyphOnly) w += TextRenderer.MeasureText(_label, Font).Width + (int)(6 * scale);
            Size = new Size(w, h);
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Disabling switches the background, border, glyph and text to greys, which needs a
        /// repaint.
        /// </summary>
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var r = ClientRectangle;
            Color bg;
            // The states take precedence in a fixed order: disabled, then checked, then hover,
            // then white. A disabled checked button therefore looks plain disabled.
            if (!Enabled) bg = Color.FromArgb(246, 246, 246);
            else if (_checked) bg = Color.FromArgb(200, 214, 236);
            else if (_hover) bg = Color.FromArgb(226, 234, 246);
            else bg = Color.White;
            using (var b = new SolidBrush(bg)) g.FillRectangle(b, r);
            // The border takes the brand colour only when the button is both checked and enabled.
            using (var p = new Pen(_checked && Enabled ? PreviewControl.Brand : Color.FromArgb(200, 200, 200)))
                g.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);

            Color c = Enabled ? PreviewControl.Brand : Color.FromArgb(185, 185, 185);
            // The glyph fills a square of the button's height at its left edge.
            float cx = r.Height / 2f, cy = r.Height / 2f;
            // s is roughly half the glyph's extent. At a height of 24, s is 5.28 and the pen is
            // 1.58 wide. Below a height of about 14, s is held at 3 so the symbols stay legible.
            float s = Math.Max(3f, r.Height * 0.22f);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(c))
            using (var p = new Pen(c, Math.Max(1.5f, s * 0.3f)))
                DrawGlyph(g, b, p, cx, cy, s);
            // Smoothing is reset so the label and focus rectangle are not drawn antialiased.
            g.SmoothingMode = SmoothingMode.Default;

            if (!GlyphOnly)
            {
                // The text box starts where the glyph square ends, at x equal to the height.
                Rectangle text = new Rectangle(r.Height, 0, r.Width - r.Height, r.Height);
                TextRenderer.DrawText(g, _label, Font, text, Enabled ? Color.FromArgb(40, 40, 40) : Color.FromArgb(160, 160, 160),
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }
            // The focus rectangle is drawn 3 px inside the edge, and only when Windows shows
            // keyboard cues.
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(r, -3, -3));
        }

        private void DrawGlyph(Graphics g, Brush b, Pen p, float cx, float cy, float s)
        {
            switch (_glyph)
            {
                case Glyph.ZoomOut:
                case Glyph.ZoomIn:
                    // Magnifier: a lens with a handle, minus or plus inside.
                    g.DrawEllipse(p, cx - s, cy - s, 1.6f * s, 1.6f * s);
                    g.DrawLine(p, cx + 0.45f * s, cy + 0.45f * s, cx + s, cy + s);
                    // The lens spans cx-s to cx+0.6s, so its centre is at (cx-0.2s, cy-0.2s). The
                    // minus bar and the plus bar both cross at that point.
                    g.DrawLine(p, cx - 0.55f * s, cy - 0.2f * s, cx + 0.15f * s, cy - 0.2f * s);
                    if (_glyph == Glyph.ZoomIn) g.DrawLine(p, cx - 0.2f * s, cy - 0.55f * s, cx - 0.2f * s, cy + 0.15f * s);
                    break;
                case Glyph.RotateLeft:
                case Glyph.RotateRight:
                    // Three quarters of a circle with an arrow head at its open end.
                    bool left = _glyph == Glyph.RotateLeft;
                    // Positive GDI+ angles run clockwise on screen. RotateLeft starts at 0° and
                    // RotateRight at 180°, and each sweeps 270° to the top, so each arc leaves a
                    // gap on the side opposite its start.
                    g.DrawArc(p, cx - s * 0.8f, cy - s * 0.8f, 1.6f * s, 1.6f * s, left ? 0 : 180, left ? 270 : -270);
                    float ax = left ? cx + s * 0.8f : cx - s * 0.8f;
                    // The arrowhead sits at the arc's start point (ax, cy) and points downward.
                    g.FillPolygon(b, new[]
                    {
                        new PointF(ax - s * 0.45f, cy - s * 0.1f),
                        new PointF(ax + s * 0.45f, cy - s * 0.1f),
                        new PointF(ax, cy + s * 0.45f)
                    });
                    break;
                case Glyph.Shrink:
                    // A page with a smaller page inside it.
                    g.DrawRectangle(p, cx - s * 0.8f, cy - s, 1.6f * s, 2 * s);
                    g.FillRectangle(b, cx - s * 0.35f, cy - s * 0.35f, 0.7f * s, 0.7f * s);
                    break;
                case Glyph.Protect:
                    // Padlock: shackle and body.
                    g.DrawArc(p, cx - s * 0.5f, cy - s, s, 1.2f * s, 180, 180);
                    g.DrawLine(p, cx - s * 0.5f, cy - s * 0.4f, cx - s * 0.5f, cy);
                    g.DrawLine(p, cx + s * 0.5f, cy - s * 0.4f, cx + s * 0.5f, cy);
                    g.FillRectangle(b, cx - s * 0.8f, cy - s * 0.1f, 1.6f * s, 1.1f * s);
                    break;
                case Glyph.Print:
                    // Printer: paper on top, body, paper coming out.
                    g.DrawRectangle(p, cx - s * 0.5f, cy - s, s, 0.6f * s);
                    g.FillRectangle(b, cx - s, cy - s * 0.35f, 2 * s, 0.9f * s);
                    g.DrawRectangle(p, cx - s * 0.5f, cy + s * 0.3f, s, 0.7f * s);
                    break;
                case Glyph.Redact:
                    // A frame with a black bar across it.
                    g.DrawRectangle(p, cx - s, cy - s * 0.8f, 2 * s, 1.6f * s);
                    g.FillRectangle(b, cx - s * 0.6f, cy - s * 0.25f, 1.2f * s, 0.5f * s);
                    break;
                default: // Edit
                    // Pencil: a slanted shaft and its tip.
                    using (var shaft = new Pen(p.Color, s * 0.55f))
                        g.DrawLine(shaft, cx + s * 0.75f, cy - s * 0.75f, cx - s * 0.35f, cy + s * 0.35f);
                    // The tip triangle continues the shaft's line down to the lower-left corner at
                    // (cx-0.9s, cy+0.9s).
                    g.FillPolygon(b, new[]
                    {
                        new PointF(cx - s * 0.55f, cy + s * 0.15f),
                        new PointF(cx - s * 0.15f, cy + s * 0.55f),
                        new PointF(cx - s * 0.9f, cy + s * 0.9f)
                    });
                    break;
            }
        }
    }
}
