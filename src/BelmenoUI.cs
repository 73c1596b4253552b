/*
 * Shared look and drawing helpers for the owner-drawn controls. It holds the colour palette and
 * font instances, a rounded-rectangle path builder, bitmap downscaling and pixel-accurate middle
 * truncation of file names. It also has small vector icons (eye, trash, folder, double arrow) and
 * the level slider. DrawLevelSlider and LevelAt both derive the track position from the same width
 * constant, so a click maps to the level drawn under it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace GalveVan
{
    internal static class BelmenoUI
    {
        /// <summary>
        /// DrawLevelSlider and LevelAt both centre the track with this width. Changing it moves
        /// drawing and hit-testing together.
        /// </summary>
        private const int belmeno_LevelTrackW = 110;

        public static readonly Color WindowBg = Color.FromArgb(0xF4, 0xF5, 0xF9);
        public static readonly Color White = Color.White;
        public static readonly Color HeaderBg = Color.FromArgb(0xFB, 0xFB, 0xFE);
        public static readonly Color HeaderText = Color.FromArgb(0x8B, 0x90, 0xA0);
        public static readonly Color RowSeparator = Color.FromArgb(0xF1, 0xF2, 0xF7);
        public static readonly Color HoverRow = Color.FromArgb(0xF7, 0xF8, 0xFD);
        public static readonly Color SelectedRow = Color.FromArgb(0xF4, 0xF6, 0xFF);
        public static readonly Color Accent = Color.FromArgb(0x4B, 0x5B, 0xF5);
        public static readonly Color AccentDark = Color.FromArgb(0x3E, 0x4C, 0xD8);
        public static readonly Color TextDark = Color.FromArgb(0x2C, 0x31, 0x40);
        public static readonly Color TextMid = Color.FromArgb(0x5A, 0x60, 0x72);
        public static readonly Color TextMuted = Color.FromArgb(0x9A, 0xA0, 0xB0);
        public static readonly Color TextFaint = Color.FromArgb(0xA9, 0xAE, 0xC0);
        public static readonly Color TextHint = Color.FromArgb(0xB7, 0xBC, 0xC9);
        public static readonly Color Border = Color.FromArgb(0xDC, 0xDF, 0xEB);
        public static readonly Color TrackGray = Color.FromArgb(0xC9, 0xCE, 0xDE);
        public static readonly Color Green = Color.FromArgb(0x8E, 0xC3, 0x9B);
        public static readonly Color Red = Color.FromArgb(0xE2, 0x53, 0x4F);
        public static readonly Color Orange = Color.FromArgb(0xE2, 0x8A, 0x4F);
        public static readonly Color BadgeNa = Color.FromArgb(0xE3, 0xE6, 0xEF);
        public static readonly Color BatchBg = Color.FromArgb(0xF0, 0xF2, 0xFE);
        public static readonly Color BatchBorder = Color.FromArgb(0xD8, 0xDC, 0xF5);
        public static readonly Color PathBg = Color.FromArgb(0xF4, 0xF5, 0xFB);
        public static readonly Color SegBg = Color.FromArgb(0xE4, 0xE7, 0xF8);
        public static readonly Color IconIdle = Color.FromArgb(0x8B, 0x90, 0xA0);
        /// <summary>
        /// With four arguments the first value is alpha, so OverlayBg is nearly opaque dark grey
        /// and CardBlack is about 55 % opaque black.
        /// </summary>
        public static readonly Color OverlayBg = Color.FromArgb(0xEB, 0x28, 0x28, 0x2C);
        public static readonly Color CardBlack = Color.FromArgb(0x8C, 0, 0, 0);
        public static readonly Color ThumbBg = Color.FromArgb(0xE3, 0xE6, 0xEF);

        /// <summary>
        /// These are shared instances that are not readonly and are never disposed here. Controls
        /// such as BelmenoFlatButton hold references to them, so they must not be disposed or
        /// swapped carelessly.
        /// </summary>
        public static Font Font9 = new Font("Microsoft YaHei UI", 9f);
        public static Font Font9Bold = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        public static Font Font85 = new Font("Microsoft YaHei UI", 8.5f);
        public static Font Font85Bold = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
        public static Font Font8 = new Font("Microsoft YaHei UI", 8f);
        public static Font Font8Bold = new Font("Microsoft YaHei UI", 8f, FontStyle.Bold);
        public static Font Font75 = new Font("Microsoft YaHei UI", 7.5f);
        public static Font Font65 = new Font("Microsoft YaHei UI", 6.5f);

        /// <summary>
        /// The caller owns the returned path and must dispose it. A non-positive radius or an empty
        /// rectangle gives a plain rectangle.
        /// </summary>
        public static GraphicsPath RoundedRect(Rectangle r, int radius)
        {
            GraphicsPath belmeno_path = new GraphicsPath();
            if (radius <= 0 || r.Width <= 0 || r.Height <= 0)
            {
                belmeno_path.AddRectangle(r);
                return belmeno_path;
            }
            // The diameter is clamped to the shorter side. For example, a 40 × 10 rectangle with
            // radius 7 gets d = min(14, 10) = 10, so the ends become semicircles.
            int belmeno_d = Math.Min(radius * 2, Math.Min(r.Width, r.Height));
            // The four corner arcs go clockwise from the top-left, and GDI+ joins consecutive arcs
            // with straight edges.
            belmeno_path.AddArc(r.X, r.Y, belmeno_d, belmeno_d, 180, 90);
            belmeno_path.AddArc(r.Right - belmeno_d, r.Y, belmeno_d, belmeno_d, 270, 90);
            belmeno_path.AddArc(r.Right - belmeno_d, r.Bottom - belmeno_d, belmeno_d, belmeno_d, 0, 90);
            belmeno_path.AddArc(r.X, r.Bottom - belmeno_d, belmeno_d, belmeno_d, 90, 90);
            belmeno_path.CloseFigure();
            return belmeno_path;
        }

        public static StringFormat Typographic()
        {
            // GenericTypographic drops GDI+ padding, and the extra flag counts trailing spaces, so
            // measurements are tight. The caller disposes the result.
            StringFormat belmeno_fmt = new StringFormat(StringFormat.GenericTypographic);
            belmeno_fmt.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            return belmeno_fmt;
        }

        public static Bitmap ScaleToFit(Image src, int maxW, int maxH)
        {
            // Math.Max(1, …) guards against a zero-sized source. The ratio is capped at 1 below,
            // so images are never enlarged. For example, 800 × 600 into 200 × 200 gives ratio 0.25
            // and a 200 × 150 bitmap, which the caller owns.
            double belmeno_ratio = Math.Min((double)maxW / Math.Max(1, src.Width), (double)maxH / Math.Max(1, src.Height));
            if (belmeno_ratio > 1.0) belmeno_ratio = 1.0;
            int belmeno_w = Math.Max(1, (int)Math.Round(src.Width * belmeno_ratio));
            int belmeno_h = Math.Max(1, (int)Math.Round(src.Height * belmeno_ratio));
            Bitmap belmeno_bmp = new Bitmap(belmeno_w, belmeno_h);
            using (Graphics belmeno_g = Graphics.FromImage(belmeno_bmp))
            {
                belmeno_g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                belmeno_g.DrawImage(src, new Rectangle(0, 0, belmeno_w, belmeno_h));
            }
            return belmeno_bmp;
        }

        // 中间截断算法：保留扩展名尾部，最大化左侧文本，左优先
        public static string TruncateMiddle(Graphics g, string text, Font font, int maxWidth)
        {
            // Null becomes "" and an empty string is returned as is.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            using StringFormat belmeno_sf = Typographic();
            if (g.MeasureString(text, font, int.MaxValue, belmeno_sf).Width <= maxWidth) return text;

            // The extension length includes the dot, e.g. "photo.jpeg" gives index 5 and extLen 5.
            // A leading dot (".gitignore") or a trailing dot gives 0, which means no extension is
            // protected.
            int belmeno_extIndex = text.LastIndexOf('.');
            int belmeno_extLen = (belmeno_extIndex > 0 && belmeno_extIndex < text.Length - 1)
                                ? (text.Length - belmeno_extIndex) : 0;
            int belmeno_ellipsisW = (int)Math.Ceiling(g.MeasureString("…", font, int.MaxValue, belmeno_sf).Width);
            int belmeno_len = text.Length;

            int belmeno_bestLeft = 0, belmeno_bestRight = 0;
            int belmeno_bestScore = -1;
            // Every prefix length is tried from longest down. maxRight = len − 2 − left keeps at
            // least two characters out, and a tail shorter than the extension is never allowed.
            // For example, in a 17-character "holiday_photo.jpg", left 11 gives maxRight 4 =
            // extLen, so only ".jpg" is tried.
            for (int belmeno_left = belmeno_len; belmeno_left >= 1; belmeno_left--)
            {
                int belmeno_maxRight = belmeno_len - 2 - belmeno_left;
                if (belmeno_maxRight < belmeno_extLen) continue;
                float belmeno_wLeft = g.MeasureString(text.Substring(0, belmeno_left), font, int.MaxValue, belmeno_sf).Width;
                // If the prefix plus the ellipsis already overflows, no tail can help.
                if (belmeno_wLeft + belmeno_ellipsisW > maxWidth) continue;

                // This binary search finds the longest tail that fits with this prefix. It relies
                // on a longer suffix never measuring narrower.
                int belmeno_lo = belmeno_extLen, belmeno_hi = belmeno_maxRight;
                int belmeno_feasibleRight = -1;
                while (belmeno_lo <= belmeno_hi)
                {
                    int belmeno_mid = (belmeno_lo + belmeno_hi) / 2;
                    float belmeno_wRight = belmeno_mid > 0 ? g.MeasureString(text.Substring(text.Length - belmeno_mid), font, int.MaxValue, belmeno_sf).Width : 0;
                    if (belmeno_wLeft + belmeno_ellipsisW + belmeno_wRight <= maxWidth)
                    {
                        belmeno_feasibleRight = belmeno_mid;
                        belmeno_lo = belmeno_mid + 1;
                    }
                    else
                    {
                        belmeno_hi = belmeno_mid - 1;
                    }
                }

                // No tail of at least the extension fits with this prefix. Only while nothing has
                // been recorded, the prefix is shortened until prefix, ellipsis and extension fit,
                // possibly down to zero characters. That candidate is kept only if the ellipsis
                // and extension alone fit.
                if (belmeno_feasibleRight < 0)
                {
                    if (belmeno_bestScore < 0 && belmeno_bestLeft == 0)
                    {
                        float belmeno_rightUsed = belmeno_extLen > 0 ? g.MeasureString(text.Substring(text.Length - belmeno_extLen), font, int.MaxValue, belmeno_sf).Width : 0f;
                        int belmeno_leftFit = belmeno_left;
                        for (; belmeno_leftFit > 0; belmeno_leftFit--)
                        {
                            if (g.MeasureString(text.Substring(0, belmeno_leftFit), font, int.MaxValue, belmeno_sf).Width + belmeno_ellipsisW + belmeno_rightUsed <= maxWidth)
                                break;
                        }
                        if (belmeno_ellipsisW + belmeno_rightUsed <= maxWidth)
                        {
                            belmeno_bestLeft = belmeno_leftFit;
                            belmeno_bestRight = belmeno_extLen;
                            belmeno_bestScore = belmeno_leftFit + belmeno_extLen;
                        }
                    }
                    continue;
                }

                // The score counts kept characters. On a tie, the more balanced split (smaller
                // left/right difference) wins.
                int belmeno_score = belmeno_left + belmeno_feasibleRight;
                int belmeno_diff = Math.Abs(belmeno_left - belmeno_feasibleRight);
                int belmeno_bestDiff = Math.Abs(belmeno_bestLeft - belmeno_bestRight);
                if (belmeno_score > belmeno_bestScore ||
                    (belmeno_score == belmeno_bestScore && belmeno_diff < belmeno_bestDiff))
                {
                    belmeno_bestScore = belmeno_score;
                    belmeno_bestLeft = belmeno_left;
                    belmeno_bestRight = belmeno_feasibleRight;
                }
            }

            // This runs when no candidate was found, for example when the ellipsis plus the
            // extension is already too wide.
            if (belmeno_bestScore < 0)
            {
                // extLen > 0 的情况且过宽，退化同上
                belmeno_bestLeft = Math.Max(1, Math.Min(2, belmeno_len / 2));
                // The prefix starts at one or two characters and shrinks until it fits. The tail
                // is then cut one character at a time until the ellipsis and tail fit. The result
                // can still be wider than maxWidth when the ellipsis alone is.
                belmeno_bestRight = belmeno_extLen;
                float belmeno_r = belmeno_bestRight > 0 ? g.MeasureString(text.Substring(text.Length - belmeno_bestRight), font, int.MaxValue, belmeno_sf).Width : 0f;
                for (; belmeno_bestLeft > 0; belmeno_bestLeft--)
                {
                    if (g.MeasureString(text.Substring(0, belmeno_bestLeft), font, int.MaxValue, belmeno_sf).Width + belmeno_ellipsisW + belmeno_r <= maxWidth)
                        break;
                }
                while (belmeno_ellipsisW + belmeno_r > maxWidth && belmeno_bestRight > 0)
                {
                    belmeno_bestRight--;
                    belmeno_r = belmeno_bestRight > 0 ? g.MeasureString(text.Substring(text.Length - belmeno_bestRight), font, int.MaxValue, belmeno_sf).Width : 0f;
                }
            }

            string belmeno_tail = belmeno_bestRight > 0 ? text.Substring(text.Length - belmeno_bestRight) : "";
            string belmeno_res = text.Substring(0, belmeno_bestLeft) + "…" + belmeno_tail;
            // For very short texts the ellipsis form can be as long as the original, e.g. two
            // characters becoming "a…b". In that case the original is returned.
            if (belmeno_res.Length >= text.Length) return text;
            return belmeno_res;
        }

        public static void DrawEyeIcon(Graphics g, Rectangle r, Color color)
        {
            // Each icon helper leaves antialiasing switched on in the caller's Graphics.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen belmeno_pen = new Pen(color, 1.6f))
            using (SolidBrush belmeno_brush = new SolidBrush(color))
            {
                // 眼形：上下二段弧
                g.DrawArc(belmeno_pen, r.X, r.Y + r.Height / 4, r.Width, r.Height / 2, 15, 150);
                // Both arcs sit on an ellipse spanning the middle half of r's height. In GDI+,
                // angles run clockwise with y pointing down, so 15–165° is the lower lid and
                // 195–345° the upper. The pupil below is a fixed 6 px dot at the centre.
                g.DrawArc(belmeno_pen, r.X, r.Y + r.Height / 4, r.Width, r.Height / 2, 195, 150);
                g.FillEllipse(belmeno_brush, r.X + r.Width / 2 - 3, r.Y + r.Height / 2 - 3, 6, 6);
            }
        }

        public static void DrawTrashIcon(Graphics g, Rectangle r, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen belmeno_pen = new Pen(color, 1.6f))
            using (SolidBrush belmeno_brush = new SolidBrush(color))
            {
                // The lid line sits 3 px below the top, with a short handle 2 px above it. Below
                // come the tapered body sides, the base and two ribs either side of the centre.
                int belmeno_capTop = r.Y + 3;
                g.DrawLine(belmeno_pen, r.X + 1, belmeno_capTop, r.Right - 1, belmeno_capTop);
                g.DrawLine(belmeno_pen, r.X + r.Width / 2 - 3, belmeno_capTop - 2, r.X + r.Width / 2 + 3, belmeno_capTop - 2);
                g.DrawLine(belmeno_pen, r.X + r.Width / 2, belmeno_capTop - 2, r.X + r.Width / 2, belmeno_capTop);
                g.DrawLine(belmeno_pen, r.X + 3, belmeno_capTop + 2, r.X + 4, r.Bottom - 1);
                g.DrawLine(belmeno_pen, r.X + 4, r.Bottom - 1, r.Right - 4, r.Bottom - 1);
                g.DrawLine(belmeno_pen, r.Right - 4, r.Bottom - 1, r.Right - 3, belmeno_capTop + 2);
                g.DrawLine(belmeno_pen, r.X + r.Width / 2 - 1, belmeno_capTop + 4, r.X + r.Width / 2 - 1, r.Bottom - 3);
                g.DrawLine(belmeno_pen, r.X + r.Width / 2 + 1, belmeno_capTop + 4, r.X + r.Width / 2 + 1, r.Bottom - 3);
            }
        }

        public static void DrawFolderIcon(Graphics g, Rectangle r, Color color, bool filled)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen belmeno_pen = new Pen(color, 1.6f))
            {
                // The back panel runs from a tab at the top to mid-height and is filled or
                // outlined according to filled. The front flap is always stroked from mid-height
                // to the bottom with slightly inset corners.
                int belmeno_tabW = r.Width / 3;
                int belmeno_topTab = r.Y + r.Height / 2 - 1;
                using GraphicsPath belmeno_path = new GraphicsPath();
                belmeno_path.AddLines(new Point[]
                {
                    new Point(r.X, r.Y + 3),
                    new Point(r.X + belmeno_tabW, r.Y + 3),
                    new Point(r.X + belmeno_tabW + 3, r.Y + 7),
                    new Point(r.Right - 1, r.Y + 7),
                    new Point(r.Right - 1, belmeno_topTab),
                    new Point(r.X, belmeno_topTab)
                });
                belmeno_path.CloseFigure();
                if (filled)
                    using (SolidBrush belmeno_brush = new SolidBrush(color)) g.FillPath(belmeno_brush, belmeno_path);
                else
                    g.DrawPath(belmeno_pen, belmeno_path);
                g.DrawLines(belmeno_pen, new Point[]
                {
                    new Point(r.X, belmeno_topTab),
                    new Point(r.X + 2, r.Bottom - 1),
                    new Point(r.Right - 2, r.Bottom - 1),
                    new Point(r.Right - 1, belmeno_topTab)
                });
            }
        }

        /// <summary>
        /// The level slider of a list row and of the batch bar: a 110 px track centred in rect, filled
        /// up to the knob for level 1..10.
        /// </summary>
        public static void DrawLevelSlider(Graphics g, Rectangle rect, int level)
        {
            // The track is centred in rect. If rect is narrower than 110 px, the track overhangs
            // both sides.
            int trackX = rect.X + (rect.Width - belmeno_LevelTrackW) / 2;
            int trackY = rect.Y + rect.Height / 2 - 3;
            var track = new Rectangle(trackX, trackY, belmeno_LevelTrackW, 6);
            using (var trackBrush = new SolidBrush(BelmenoUI.TrackGray))
            using (GraphicsPath p = BelmenoUI.RoundedRect(track, 3))
            {
                g.FillPath(trackBrush, p);
            }
            // Level 1 gives no fill and level 10 the full 110 px. For example, level 5 gives 4/9 ×
            // 110 ≈ 48.9, rounded to 49. The level is not clamped: level 0 gives a negative width,
            // so no fill is drawn and the knob sits left of the track.
            float fill = (level - 1) / 9f;
            int fillW = (int)Math.Round(belmeno_LevelTrackW * fill);
            if (fillW > 0)
            {
                var fillRect = new Rectangle(trackX, trackY, fillW, 6);
                using (var accBrush = new SolidBrush(BelmenoUI.Accent))
                using (GraphicsPath p = BelmenoUI.RoundedRect(fillRect, 3))
                {
                    g.FillPath(accBrush, p);
                }
            }
            // The 16 px knob is centred on the end of the fill, so at level 1 it straddles trackX.
            var knob = new Rectangle(trackX + fillW - 8, rect.Y + rect.Height / 2 - 8, 16, 16);
            g.FillEllipse(Brushes.White, knob);
            using (var accPen = new Pen(BelmenoUI.Accent, 3f)) g.DrawEllipse(accPen, knob);
        }

        /// <summary>
        /// The level under x on the slider that DrawLevelSlider draws in rect. Maps the track
        /// position 0..1 onto levels 1..10: the left end gives 1 and the right end 10, clamped
        /// beyond. The exact centre gives 1 + Math.Round(4.5) = 5 because of round-half-to-even.
        /// </summary>
        public static int LevelAt(Rectangle rect, int x)
        {
            int belmeno_trackX = rect.X + (rect.Width - belmeno_LevelTrackW) / 2;
            // For example, a rect at X 0 and width 210 gives trackX 50. A click at x = 80 gives
            // pos 30/110 ≈ 0.273, which maps to 2.45, rounds to 2 and returns level 3.
            // DrawLevelSlider puts the level 3 knob at trackX + 24 = 74, so this click lands near
            // it.
            float belmeno_pos = Math.Max(0f, Math.Min(1f, (float)(x - belmeno_trackX) / belmeno_LevelTrackW));
            return 1 + (int)Math.Round(belmeno_pos * 9);
        }

        public static void DrawDoubleArrow(Graphics g, Rectangle r, Color color)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush belmeno_brush = new SolidBrush(color))
            {
                int belmeno_midX = r.X + r.Width / 2;
                int belmeno_midY = r.Y + r.Height / 2;
                // Two filled triangles share the vertical centre line as their base, one pointing
                // left and one pointing right.
                g.FillPolygon(belmeno_brush, new Point[]
                {
                    new Point(r.X, belmeno_midY),
                    new Point(belmeno_midX, r.Y + 1),
                    new Point(belmeno_midX, r.Bottom - 1)
                });
                g.FillPolygon(belmeno_brush, new Point[]
                {
                    new Point(r.Right, belmeno_midY),
                    new Point(belmeno_midX, r.Y + 1),
                    new Point(belmeno_midX, r.Bottom - 1)
                });
            }
        }
    }
}
