/*
 * An owner-drawn rounded button with four colour styles. It tracks whether the mouse is over it
 * and repaints on enter and leave, so OnPaint can use a hover tint. The background, the 1 px
 * border and the centred single-line text are all drawn in OnPaint from BelmenoUI colours and
 * fonts.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalveVan
{
    internal sealed class BelmenoFlatButton : Control
    {
        public enum BelmenoStyle
        {
            Outline,
            Accent,
            Danger,
            Gray
        }

        /// <summary>
        /// Set by OnMouseEnter and cleared by OnMouseLeave. Each change invalidates the control,
        /// and OnPaint reads it to choose hover colours.
        /// </summary>
        private bool belmeno_hover;

        public BelmenoStyle Style { get; set; }

        public BelmenoFlatButton()
        {
            // UserPaint with double buffering lets OnPaint draw the whole control without flicker.
            // SupportsTransparentBackColor must be set before the next line, because WinForms
            // rejects a transparent BackColor otherwise.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Font = BelmenoUI.Font9;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            belmeno_hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            belmeno_hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics belmeno_g = e.Graphics;
            belmeno_g.SmoothingMode = SmoothingMode.AntiAlias;
            // The rectangle is one pixel smaller so the 1 px border path stays inside the client
            // area.
            Rectangle belmeno_rect = new Rectangle(0, 0, Width - 1, Height - 1);
            // These defaults are the Outline colours, which is why Outline has no branch of its
            // own.
            Color belmeno_bg = BelmenoUI.White;
            Color belmeno_fore = BelmenoUI.TextDark;
            Color belmeno_border = BelmenoUI.Border;
            if (Style == BelmenoStyle.Accent)
            {
                belmeno_bg = BelmenoUI.Accent;
                belmeno_fore = Color.White;
                belmeno_border = BelmenoUI.Accent;
            }
            else if (Style == BelmenoStyle.Danger)
            {
                belmeno_bg = BelmenoUI.Red;
                belmeno_fore = Color.White;
                belmeno_border = BelmenoUI.Red;
            }
            else if (Style == BelmenoStyle.Gray)
            {
                belmeno_bg = Color.FromArgb(0xE8, 0xE8, 0xE8);
                belmeno_fore = Color.FromArgb(0x33, 0x33, 0x33);
                belmeno_border = Color.FromArgb(0xE8, 0xE8, 0xE8);
            }
            // On hover, Outline tints both background and border, Accent and Danger darken only
            // the background, and Gray does not change.
            if (Style == BelmenoStyle.Outline)
            {
                if (belmeno_hover) belmeno_bg = Color.FromArgb(0xF5, 0xF6, 0xFB);
                if (belmeno_hover) belmeno_border = Color.FromArgb(0xC6, 0xCB, 0xDB);
            }
            else if (belmeno_hover && Style == BelmenoStyle.Accent)
            {
                belmeno_bg = BelmenoUI.AccentDark;
            }
            else if (belmeno_hover && Style == BelmenoStyle.Danger)
            {
                belmeno_bg = Color.FromArgb(0xD2, 0x46, 0x42);
            }
            using (GraphicsPath belmeno_path = BelmenoUI.RoundedRect(belmeno_rect, 7))
            using (SolidBrush belmeno_brush = new SolidBrush(belmeno_bg))
            using (Pen belmeno_pen = new Pen(belmeno_border, 1f))
            {
                belmeno_g.FillPath(belmeno_brush, belmeno_path);
                belmeno_g.DrawPath(belmeno_pen, belmeno_path);
            }
            // The text box is shifted up one pixel for visual centring, and the text is drawn with
            // GDI TextRenderer.
            TextRenderer.DrawText(belmeno_g, Text, Font,
                new Rectangle(0, -1, Width, Height), belmeno_fore,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
