using System;
using System.Drawing;
using System.Windows.Forms;

namespace GalveVan
{
    /// <summary>
    /// Owner-drawn level slider of the batch bar. It draws and maps the pointer like a list row's
    /// level column: a 110 px track centred in the control, left end level 1, right end level 10.
    /// </summary>
    internal sealed class BelmenoSlider : Control
    {
        private int belmeno_value = 1;
        private bool belmeno_dragging;

        public BelmenoSlider()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Clamped to 1..10.
        /// </summary>
        public int Value
        {
            get { return belmeno_value; }
            set
            {
                belmeno_value = Math.Max(1, Math.Min(10, value));
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            belmeno_dragging = true;
            Value = BelmenoUI.LevelAt(ClientRectangle, e.X);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (belmeno_dragging) Value = BelmenoUI.LevelAt(ClientRectangle, e.X);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            belmeno_dragging = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            BelmenoUI.DrawLevelSlider(e.Graphics, ClientRectangle, belmeno_value);
        }
    }
}
