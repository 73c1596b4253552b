using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalveVan
{
    /// <summary>
    /// Owner-drawn drop-down box of the bottom bar: its Text in a white rounded box with a Border
    /// outline and a ▼ at the right, like a list row's format column. The owner opens its menu
    /// from Click.
    /// </summary>
    internal sealed class BelmenoDropBox : Control
    {
        public BelmenoDropBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Font = BelmenoUI.Font85;
            Cursor = Cursors.Hand;
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics belmeno_g = e.Graphics;
            belmeno_g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle belmeno_rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (SolidBrush belmeno_brush = new SolidBrush(BelmenoUI.White))
            using (Pen belmeno_pen = new Pen(BelmenoUI.Border, 1f))
            using (GraphicsPath belmeno_path = BelmenoUI.RoundedRect(belmeno_rect, 7))
            {
                belmeno_g.FillPath(belmeno_brush, belmeno_path);
                belmeno_g.DrawPath(belmeno_pen, belmeno_path);
            }
            TextRenderer.DrawText(belmeno_g, Text, Font, new Rectangle(10, 0, Width - 36, Height),
                BelmenoUI.TextDark, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            TextRenderer.DrawText(belmeno_g, "▼", BelmenoUI.Font75, new Rectangle(Width - 22, 0, 18, Height),
                BelmenoUI.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
