/*
 * Stand-in for the touch-screen control library's ButtonEx: a flat button that paints its
 * background colour (or BkgndImage), a border of BorderSize pixels, an icon and its text aligned
 * by TextAlign. While pressed it shows PressedImage, or a highlighted look when HighlightOnClick
 * is set. Click and MouseUp are the ordinary Control events.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Raven.Controls
{
    public class ButtonEx : Control
    {
        private Image bkgndImage;
        private Image iconImage;
        private Image pressedImage;
        private Color borderColor = Color.Black;
        private uint borderSize = 1;
        private bool highlightOnClick;
        private HorizontalAlignment textAlign = HorizontalAlignment.Center;
        private bool pressed;

        public ButtonEx()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public Image BkgndImage { get { return bkgndImage; } set { bkgndImage = value; Invalidate(); } }
        public Image IconImage { get { return iconImage; } set { iconImage = value; Invalidate(); } }
        public Image PressedImage { get { return pressedImage; } set { pressedImage = value; Invalidate(); } }
        public Color BorderColor { get { return borderColor; } set { borderColor = value; Invalidate(); } }
        public uint BorderSize { get { return borderSize; } set { borderSize = value; Invalidate(); } }
        public bool HighlightOnClick { get { return highlightOnClick; } set { highlightOnClick = value; } }
        public HorizontalAlignment TextAlign { get { return textAlign; } set { textAlign = value; Invalidate(); } }

        protected override void OnTextChanged(System.EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            pressed = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle area = ClientRectangle;
            Color back = BackColor, fore = ForeColor;
            if (pressed && highlightOnClick && pressedImage == null)
            {
                back = ForeColor;
                fore = BackColor;
            }
            using (SolidBrush brush = new SolidBrush(back))
                g.FillRectangle(brush, area);
            Image background = pressed && pressedImage != null ? pressedImage : bkgndImage;
            if (background != null)
                g.DrawImage(background, area);

            int border = (int)borderSize;
            if (border > 0)
            {
                using (Pen pen = new Pen(borderColor, border))
                {
                    pen.Alignment = System.Drawing.Drawing2D.PenAlignment.Inset;
                    g.DrawRectangle(pen, 0, 0, area.Width - 1, area.Height - 1);
                }
            }

            int left = border + 2;
            if (iconImage != null)
            {
                int side = System.Math.Min(iconImage.Height, area.Height - 2 * border);
                int x = string.IsNullOrEmpty(Text) ? (area.Width - side) / 2 : left;
                g.DrawImage(iconImage, x, (area.Height - side) / 2, side, side);
                if (!string.IsNullOrEmpty(Text)) left = x + side + 2;
            }

            if (!string.IsNullOrEmpty(Text))
            {
                Rectangle textArea = new Rectangle(left, border, area.Width - left - border - 2, area.Height - 2 * border);
                TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine;
                if (textAlign == HorizontalAlignment.Center) flags |= TextFormatFlags.HorizontalCenter;
                else if (textAlign == HorizontalAlignment.Right) flags |= TextFormatFlags.Right;
                TextRenderer.DrawText(g, Text, Font, textArea, fore, flags);
            }
        }
    }
}
