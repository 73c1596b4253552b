/*
 * A hidden control that compares two images with a draggable vertical divider: the left bitmap
 * shows left of the divider and the right bitmap shows right of it, both scaled into one centered
 * rectangle. Open takes ownership of both bitmaps and the caption strings, recomputes layout and
 * shows the control, while CloseOverlay only hides it. The mouse handlers move the divider within
 * the image and close the overlay when the mouse is released on the exit button. OnPaint draws
 * everything from the layout fields that belmeno_LayoutRect refreshes on Open and on every resize.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GalveVan {
    internal sealed class BelmenoPreviewOverlay:Control {
        private Bitmap belmeno_leftImage;
        private Bitmap belmeno_rightImage;
        private bool belmeno_isEstimate;
        /// <summary>
        /// Side length of the comparison area; the default split of 230 is half of it.
        /// </summary>
        private const int belmeno_Size=460;
        private Rectangle belmeno_imgRect;
        /// <summary>
        /// Kept in control coordinates, not relative to the image, and reset to the image's
        /// horizontal center by every layout.
        /// </summary>
        private int belmeno_splitX=230;
        /// <summary>
        /// Set only by a press on the divider's hit zone; any mouse release clears it.
        /// </summary>
        private bool belmeno_dragging;
        private string belmeno_bytesBefore="";
        private string belmeno_sizeBefore="";
        private string belmeno_bytesAfter="";
        private string belmeno_sizeAfter="";
        private string belmeno_percentText="";
        private Rectangle belmeno_exitRect;
        public BelmenoPreviewOverlay() {
            // Double-buffered painting with all drawing in OnPaint keeps repeated invalidation
            // during a drag from flickering.
            SetStyle(ControlStyles.UserPaint|ControlStyles.ResizeRedraw|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            Dock=DockStyle.None;
            Visible=false;
            Font=BelmenoUI.Font85;
        }
        public void Open(Bitmap left,Bitmap right,bool isEstimate,string bytesBefore,string sizeBefore,string bytesAfter,string sizeAfter,string percentText) {
            // The old bitmaps are disposed here, so callers must not dispose or reuse bitmaps they
            // passed to an earlier Open.
            if(belmeno_leftImage!=null)
                belmeno_leftImage.Dispose();
            if(belmeno_rightImage!=null)
                belmeno_rightImage.Dispose();
            belmeno_leftImage=left;
            belmeno_rightImage=right;
            belmeno_isEstimate=isEstimate;
            belmeno_bytesBefore=bytesBefore;
            belmeno_sizeBefore=sizeBefore;
            belmeno_bytesAfter=bytesAfter;
            belmeno_sizeAfter=sizeAfter;
            belmeno_percentText=percentText;
            // Recomputes the rectangles and recenters the divider, so each opening starts with an
            // even split.
            belmeno_LayoutRect();
            Visible=true;
            BringToFront();
            Focus();
            Invalidate();
        }
        /// <summary>
        /// Only hides the control; the bitmaps stay held until the next Open or Dispose.
        /// </summary>
        public void CloseOverlay() {
            Visible=false;
        }
        private void belmeno_LayoutRect() {
            // Example: on a 1000×600 control, x=270 and y=70, the image rect is 460×460, the
            // divider starts at 500 and the exit button sits at (906,14). If the control is
            // narrower than 460, x clamps to 0 and the width shrinks, so the images are stretched
            // into a non-square area.
            int x=(Width-belmeno_Size)/2;
            int y=(Height-belmeno_Size)/2;
            if(x<0)
                x=0;
            if(y<0)
                y=0;
            belmeno_imgRect=new Rectangle(x,y,Math.Min(belmeno_Size,Width),Math.Min(belmeno_Size,Height));
            // Because OnResize calls this too, resizing discards the divider position set by a
            // drag.
            belmeno_splitX=belmeno_imgRect.Left+belmeno_imgRect.Width/2;
            belmeno_exitRect=new Rectangle(Width-14-80,14,80,28);
        }
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            belmeno_LayoutRect();
            Invalidate();
        }
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            // A press on the exit button never starts a drag, even where it overlaps the divider's
            // hit zone.
            if(belmeno_exitRect.Contains(e.Location))
                return;
            // The hit zone reaches 12 px either side of the divider and 10 px beyond the image's
            // top and bottom; OnMouseMove repeats this test and must stay in step with it.
            if(Math.Abs(e.X-belmeno_splitX)<=12&&e.Y>=belmeno_imgRect.Top-10&&e.Y<=belmeno_imgRect.Bottom+10)
                belmeno_dragging=true;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            bool over=Math.Abs(e.X-belmeno_splitX)<=12&&e.Y>=belmeno_imgRect.Top-10&&e.Y<=belmeno_imgRect.Bottom+10;
            Cursor=over||belmeno_dragging||belmeno_exitRect.Contains(e.Location)?Cursors.Hand:Cursors.Default;
            if(belmeno_dragging&&e.Button==MouseButtons.Left) {
                // Keeps the divider 20 px inside each image edge; with Left=270 and Right=730, a
                // mouse at x=100 puts it at 290.
                belmeno_splitX=Math.Max(belmeno_imgRect.Left+20,Math.Min(belmeno_imgRect.Right-20,e.X));
                Invalidate();
            }
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            belmeno_dragging=false;
            // The close happens on release inside the button, wherever the press began.
            if(belmeno_exitRect.Contains(e.Location))
                CloseOverlay();
        }
        protected override void OnPaint(PaintEventArgs e) {
            Graphics g=e.Graphics;
            g.SmoothingMode=SmoothingMode.AntiAlias;
            using(SolidBrush bg=new SolidBrush(BelmenoUI.OverlayBg))
                g.FillRectangle(bg,ClientRectangle);
            // Nothing is drawn beyond the background while the layout has no width, such as on a
            // zero-size control.
            if(belmeno_imgRect.Width<=0)
                return;
            Rectangle rect=belmeno_imgRect;
            Rectangle leftRect=new Rectangle(rect.Left,rect.Top,belmeno_splitX-rect.Left,rect.Height);
            if(leftRect.Width>0) {
                if(belmeno_leftImage!=null) {
                    using Region oldClip=g.Clip;
                    g.SetClip(leftRect);
                    // Each whole image is scaled into the full rect and then clipped, so both
                    // images line up at the same scale wherever the divider sits.
                    g.DrawImage(belmeno_leftImage,rect);
                    g.Clip=oldClip;
                } else {
                    // With no left image, a rounded placeholder and a message fill the whole rect,
                    // and the right image is then drawn over its own side.
                    using(SolidBrush shadow=new SolidBrush(BelmenoUI.ThumbBg))
                    using(GraphicsPath path=BelmenoUI.RoundedRect(rect,8))
                        g.FillPath(shadow,path);
                    TextRenderer.DrawText(g,"原图加载失败",BelmenoUI.Font9,rect,BelmenoUI.TextMid,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
                }
            }
            Rectangle rightRect=new Rectangle(belmeno_splitX,rect.Top,rect.Right-belmeno_splitX,rect.Height);
            if(rightRect.Width>0) {
                // Without a right image, the left image fills both sides.
                Bitmap rightResult=belmeno_rightImage??belmeno_leftImage;
                if(rightResult!=null) {
                    using Region oldClip=g.Clip;
                    g.SetClip(rightRect);
                    g.DrawImage(rightResult,rect);
                    g.Clip=oldClip;
                }
            }
            using(Pen line=new Pen(Color.FromArgb(230,Color.White),1)) {
                g.DrawLine(line,belmeno_splitX,rect.Top,belmeno_splitX,rect.Bottom);
            }
            // A 24 px circle centered on the divider at the image's vertical middle.
            Rectangle handle=new Rectangle(belmeno_splitX-12,rect.Top+rect.Height/2-12,24,24);
            g.FillEllipse(Brushes.White,handle);
            using(Pen border=new Pen(Color.FromArgb(210,Color.Black),1))
                g.DrawEllipse(border,handle);
            Rectangle arrows=new Rectangle(belmeno_splitX-7,handle.Top+7,14,10);
            BelmenoUI.DrawDoubleArrow(g,arrows,Color.FromArgb(26,26,26));
            // The cards sit 12 px inside the image's top corners; the right card receives the
            // right edge as its anchor.
            belmeno_DrawCard(g,belmeno_imgRect.Left+12,belmeno_imgRect.Top+12,false,"压缩前",belmeno_bytesBefore,belmeno_sizeBefore);
            string afterTitle=belmeno_isEstimate?"压缩后（预计）":"压缩后";
            belmeno_DrawCard(g,belmeno_imgRect.Right-12,belmeno_imgRect.Top+12,true,afterTitle,belmeno_bytesAfter+"  "+belmeno_percentText,belmeno_sizeAfter);
            using(SolidBrush bg=new SolidBrush(Color.FromArgb(232,232,232)))
            using(GraphicsPath path=BelmenoUI.RoundedRect(belmeno_exitRect,6))
                g.FillPath(bg,path);
            TextRenderer.DrawText(g,"退出预览",BelmenoUI.Font85,belmeno_exitRect,Color.FromArgb(51,51,51),TextFormatFlags.HorizontalCenter|TextFormatFlags.SingleLine|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPadding);
        }
        private void belmeno_DrawCard(Graphics g,int anchorX,int y,bool rightAlign,string title,string value1,string value2) {
            using StringFormat typo=BelmenoUI.Typographic();
            Font font8=BelmenoUI.Font8;
            Font font85b=BelmenoUI.Font85Bold;
            float w1=g.MeasureString(title,font8,int.MaxValue,typo).Width;
            float w2=g.MeasureString(value1,font85b,int.MaxValue,typo).Width;
            float w3=g.MeasureString(value2,font85b,int.MaxValue,typo).Width;
            // Measuring with an unlimited width keeps each line unwrapped; the card is the widest
            // line plus 24 px, giving 12 px of padding per side.
            int w=(int)Math.Max(Math.Max(Math.Max(0f,w1),w2),w3)+24;
            int h=66;
            // Example: anchor 718 and w=100 put a right-aligned card's left edge at 618.
            int left=rightAlign?anchorX-w:anchorX;
            Rectangle rect=new Rectangle(left,y,w,h);
            using(SolidBrush bg=new SolidBrush(BelmenoUI.CardBlack))
            using(GraphicsPath path=BelmenoUI.RoundedRect(rect,8))
                g.FillPath(bg,path);
            TextFormatFlags flags=(rightAlign?TextFormatFlags.Right:TextFormatFlags.Left)|TextFormatFlags.NoPadding;
            // Right-aligned text starts at the card's left edge but spans only w-12, leaving the
            // 12 px margin on the right.
            TextRenderer.DrawText(g,title,font8,new Rectangle(rect.X+(rightAlign?0:12),rect.Y+7,w-12,16),Color.FromArgb(200,Color.White),flags);
            TextRenderer.DrawText(g,value1,font85b,new Rectangle(rect.X+(rightAlign?0:12),rect.Y+25,w-12,16),Color.White,flags);
            TextRenderer.DrawText(g,value2,font85b,new Rectangle(rect.X+(rightAlign?0:12),rect.Y+43,w-12,16),Color.White,flags);
        }
        /// <summary>
        /// Releases the two owned bitmaps once the control itself is disposed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if(disposing) {
                if(belmeno_leftImage!=null) {
                    belmeno_leftImage.Dispose();
                    belmeno_leftImage=null;
                }
                if(belmeno_rightImage!=null) {
                    belmeno_rightImage.Dispose();
                    belmeno_rightImage=null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
