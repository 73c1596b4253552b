/*
 * Keeps one selected index and repaints the whole control whenever it changes. Mouse clicks map to
 * an index by hit-testing the same segment rectangles that painting uses, so drawing and clicking
 * always agree on where each segment lies.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalveVan
{
    /// <summary>
    /// Owner-drawn format switch of the batch bar: three equal segments PNG, JPEG, WEBP (index 0, 1,
    /// 2, the order BelmenoBatchBar.belmeno_Format reads) on a rounded SegBg background. The
    /// selected one is white with Accent text. A click selects.
    /// </summary>
    internal sealed class BelmenoSegment : Control
    {
        private static readonly string[] belmeno_Texts = { "PNG", "JPEG", "WEBP" };
        private int belmeno_selected;

        public BelmenoSegment()
        {
            // UserPaint with double buffering and all painting done in WM_PAINT lets OnPaint draw
            // everything without flicker. ResizeRedraw repaints on every size change, because
            // segment widths depend on Width. SupportsTransparentBackColor allows the transparent
            // back colour set next.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Font = BelmenoUI.Font85;
            Cursor = Cursors.Hand;
        }

        public int SelectedIndex
        {
            get { return belmeno_selected; }
            set
            {
                // The value is stored unchecked. Only 0 to 2 match a segment; any other index
                // leaves all three unhighlighted. Invalidate queues the repaint that moves the
                // white pill.
                belmeno_selected = value;
                Invalidate();
            }
        }

        private Rectangle belmeno_SegRect(int index)
        {
            // A 2-pixel inset on each side leaves Width − 4 to share, and integer division drops
            // the remainder. For example, a 100-wide control gives three 32-pixel segments at x 2,
            // 34 and 66, with 2 spare pixels at the right. Height − 5 keeps each segment inside
            // the outline drawn to Height − 1.
            int belmeno_w = (Width - 4) / belmeno_Texts.Length;
            return new Rectangle(2 + index * belmeno_w, 2, belmeno_w, Height - 5);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only the left button selects. A point in the inset margin matches no rectangle and
            // changes nothing.
            if (e.Button != MouseButtons.Left) return;
            for (int belmeno_i = 0; belmeno_i < belmeno_Texts.Length; belmeno_i++)
            {
                if (belmeno_SegRect(belmeno_i).Contains(e.Location)) SelectedIndex = belmeno_i;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics belmeno_g = e.Graphics;
            belmeno_g.SmoothingMode = SmoothingMode.AntiAlias;
            // The background is drawn to Width − 1 and Height − 1 so its antialiased outline stays
            // inside the control's bounds.
            using (GraphicsPath belmeno_path = BelmenoUI.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 7))
            using (SolidBrush belmeno_brush = new SolidBrush(BelmenoUI.SegBg))
            {
                belmeno_g.FillPath(belmeno_brush, belmeno_path);
            }
            for (int belmeno_i = 0; belmeno_i < belmeno_Texts.Length; belmeno_i++)
            {
                Rectangle belmeno_rect = belmeno_SegRect(belmeno_i);
                bool belmeno_on = belmeno_i == belmeno_selected;
                if (belmeno_on)
                {
                    // The selected segment gets a white pill with radius 6, just under the outer
                    // 7. Every label is then centred on one line within its segment rectangle.
                    using (GraphicsPath belmeno_path = BelmenoUI.RoundedRect(belmeno_rect, 6))
                    {
                        belmeno_g.FillPath(Brushes.White, belmeno_path);
                    }
                }
                TextRenderer.DrawText(belmeno_g, belmeno_Texts[belmeno_i], Font, belmeno_rect,
                    belmeno_on ? BelmenoUI.Accent : BelmenoUI.TextMid,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
