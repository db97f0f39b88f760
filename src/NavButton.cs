/*
 * Draws one of four arrow glyphs entirely in code, chosen once at construction. Mouse, enabled and
 * focus events update state and call Invalidate, and OnPaint then redraws everything from that
 * state. _hover is the only mutable field and is read only by OnPaint. Painting goes in order:
 * background by state, a thin gray border, the glyph in brand color or gray, then an optional
 * focus rectangle.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LandeLia
{
    /// <summary>
    /// NavButton: First/Prev/Next/Last Pfeile — vollständig selbstgezeichnet,
    /// keine externen Assets. Zustände: normal, Hover (Hellblau),
    /// Disabled (hellgrau/ausgegraut), Fokus (Tastatur).
    /// </summary>
    internal sealed class NavButton : Button
    {
        public enum Glyph { First, Prev, Next, Last }
        private readonly Glyph _glyph;
        private bool _hover;

        public NavButton(Glyph glyph)
        {
            _glyph = glyph;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            // UserPaint hands all drawing to OnPaint. AllPaintingInWmPaint and
            // OptimizedDoubleBuffer paint in one buffered pass, so the white fill and the glyph do
            // not flicker.
            SetStyle(ControlStyles.UserPaint
                             | ControlStyles.AllPaintingInWmPaint
                             | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.White;
            TabStop = true;
        }

        /// <summary>
        /// The flag is set before Invalidate, so the repaint it queues sees the new hover state.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            var r = ClientRectangle;
            Color bg;
            // Disabled takes precedence over hover, so a disabled button under the mouse still
            // paints light gray.
            if (!Enabled) bg = Color.FromArgb(246, 246, 246);
            else if (_hover) bg = Color.FromArgb(226, 234, 246);
            else bg = Color.White;
            using (var b = new SolidBrush(bg)) g.FillRectangle(b, r);
            // The outline is drawn at Width-1 and Height-1 because a one-pixel pen draws its right
            // and bottom edges one pixel outside the given size.
            using (var p = new Pen(Color.FromArgb(200, 200, 200)))
                g.DrawRectangle(p, 0, 0, r.Width - 1, r.Height - 1);

            Color c = Enabled ? PreviewControl.Brand : Color.FromArgb(185, 185, 185);
            float cx = r.Width / 2f, cy = r.Height / 2f;
            // s is the glyph's half-height, scaled to the button height with a floor of 3. For a
            // height of 28, s = 6.16 and barW = max(2, 2.46) = 2.46.
            float s = Math.Max(3f, r.Height * 0.22f);
            float barW = Math.Max(2f, s * 0.4f);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var b = new SolidBrush(c))
            {
                switch (_glyph)
                {
                    case Glyph.First:
                        g.FillPolygon(b, new[]
                        {
                            new PointF(cx + s * 0.9f, cy - s),
                            new PointF(cx + s * 0.9f, cy + s),
                            new PointF(cx - s * 0.3f, cy)
                        });
                        // The bar sits one pixel left of the triangle tip at cx - 0.3s, and its
                        // height 2s matches the triangle.
                        g.FillRectangle(b, cx - s * 0.3f - barW - 1, cy - s, barW, 2 * s);
                        break;
                    case Glyph.Prev:
                        // Prev and Next triangles span 1.2s horizontally and are centered on cx.
                        g.FillPolygon(b, new[]
                        {
                            new PointF(cx + s * 0.6f, cy - s),
                            new PointF(cx + s * 0.6f, cy + s),
                            new PointF(cx - s * 0.6f, cy)
                        });
                        break;
                    case Glyph.Next:
                        g.FillPolygon(b, new[]
                        {
                            new PointF(cx - s * 0.6f, cy - s),
                            new PointF(cx - s * 0.6f, cy + s),
                            new PointF(cx + s * 0.6f, cy)
                        });
                        break;
                    default: // Last
                        g.FillPolygon(b, new[]
                        {
                            new PointF(cx - s * 0.9f, cy - s),
                            new PointF(cx - s * 0.9f, cy + s),
                            new PointF(cx + s * 0.3f, cy)
                        });
                        g.FillRectangle(b, cx + s * 0.3f + 1, cy - s, barW, 2 * s);
                        break;
                }
            }
            // Antialiasing is switched off again before the focus rectangle, which is inset 3
            // pixels so it stays inside the border.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;
            // Fokus: deutliche Fokusumrandung
            if (Focused && ShowFocusCues)
                ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(r, -3, -3));
        }
    }
}
