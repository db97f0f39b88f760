using System;
using System.Drawing;
using System.Windows.Forms;

namespace LandeLia
{
    /// <summary>
    /// Seitenbereich: zeigt die gerenderte Seite mit Rand, rollt sie bei Zoom und meldet Mausrad,
    /// Doppelklick und im Schwaerzen-Modus das aufgezogene Rechteck.
    /// </summary>
    internal sealed class PagePanel : Panel
    {
        private Image _image;
        private int _inset;
        private string _message;
        private bool _dragging;
        private Point _dragStart;

        public event MouseEventHandler PageWheel;
        public event MouseEventHandler ZoomWheel;
        public event EventHandler FitRequested;
        public event EventHandler<RectEventArgs> RectDrawn;

        /// <summary>Im Schwaerzen-Modus zieht die linke Maustaste ein Rechteck auf.</summary>
        public bool RedactMode;

        /// <summary>The rectangle being dragged, relative to the image's top-left corner.</summary>
        public Rectangle DragRect;

        public PagePanel()
        {
            AutoScroll = true;
            DoubleBuffered = true;
            ResizeRedraw = true;
            // Selectable so that a click gives the page the focus and its KeyDown sees the keys.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
        }

        /// <summary>The bitmap belongs to the caller; the panel only draws it.</summary>
        public Image PageImage
        {
            get { return _image; }
        }

        public string Message
        {
            get { return _message; }
            set { _message = value; Invalidate(); }
        }

        public bool Scrollable
        {
            get { return HScroll || VScroll; }
        }

        public void SetImage(Image image, int inset)
        {
            _image = image;
            _inset = inset;
            AutoScrollMinSize = image == null ? Size.Empty : new Size(image.Width + 2 * inset, image.Height + 2 * inset);
            Invalidate();
        }

        /// <summary>
        /// Client position of the image's top-left corner: centred on an axis where it fits,
        /// otherwise the inset shifted by the (negative) scroll position.
        /// </summary>
        public Point ImageOrigin
        {
            get
            {
                if (_image == null) return Point.Empty;
                Size client = ClientSize;
                Point scroll = AutoScrollPosition;
                int x = _image.Width + 2 * _inset <= client.Width ? (client.Width - _image.Width) / 2 : scroll.X + _inset;
                int y = _image.Height + 2 * _inset <= client.Height ? (client.Height - _image.Height) / 2 : scroll.Y + _inset;
                return new Point(x, y);
            }
        }

        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData & Keys.KeyCode)
            {
                case Keys.PageDown: case Keys.PageUp: case Keys.Home: case Keys.End:
                case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            if (_image == null)
            {
                if (!string.IsNullOrEmpty(_message))
                {
                    Rectangle r = Rectangle.Inflate(ClientRectangle, -_inset - 8, -_inset - 8);
                    TextRenderer.DrawText(g, _message, Font, r, ForeColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
                }
                return;
            }
            Point o = ImageOrigin;
            g.DrawImage(_image, o.X, o.Y, _image.Width, _image.Height);
            using (var pen = new Pen(Color.FromArgb(200, 200, 200)))
                g.DrawRectangle(pen, o.X - 1, o.Y - 1, _image.Width + 1, _image.Height + 1);
            if (RedactMode && DragRect.Width > 0 && DragRect.Height > 0)
            {
                Rectangle d = new Rectangle(DragRect.X + o.X, DragRect.Y + o.Y, DragRect.Width, DragRect.Height);
                using (var fill = new SolidBrush(Color.FromArgb(90, 0, 0, 0))) g.FillRectangle(fill, d);
                using (var pen = new Pen(PreviewControl.Brand, 2f)) g.DrawRectangle(pen, d);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            if (RedactMode && e.Button == MouseButtons.Left && _image != null)
            {
                Point o = ImageOrigin;
                _dragging = true;
                _dragStart = new Point(e.X - o.X, e.Y - o.Y);
                DragRect = Rectangle.Empty;
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging)
            {
                DragRect = ToDragRect(e.Location);
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_dragging && e.Button == MouseButtons.Left)
            {
                _dragging = false;
                Rectangle rect = ToDragRect(e.Location);
                DragRect = Rectangle.Empty;
                Invalidate();
                if (RectDrawn != null) RectDrawn(this, new RectEventArgs(rect));
            }
            base.OnMouseUp(e);
        }

        // Normalised, whichever way the drag went, and relative to the image's top-left corner.
        private Rectangle ToDragRect(Point mouse)
        {
            Point o = ImageOrigin;
            int x = mouse.X - o.X, y = mouse.Y - o.Y;
            return Rectangle.FromLTRB(Math.Min(_dragStart.X, x), Math.Min(_dragStart.Y, y),
                                      Math.Max(_dragStart.X, x), Math.Max(_dragStart.Y, y));
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            if (FitRequested != null) FitRequested(this, EventArgs.Empty);
        }

        // The wheel pages or, with Ctrl, zooms; it does not scroll the panel.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            MouseEventHandler handler = (ModifierKeys & Keys.Control) != 0 ? ZoomWheel : PageWheel;
            if (handler != null) handler(this, e);
        }
    }
}
