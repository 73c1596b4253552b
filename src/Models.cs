/*
 * Data types for the compression workflow. BelmenoPolicy holds the ten-level table of maximum edge
 * and quality, clamps level numbers and computes target sizes. That size calculation is used both
 * by BelmenoImageItem's size and byte estimate and by the engine's reported output size.
 * BelmenoSettings carries output options and defaults, and BelmenoProcessResult carries one
 * conversion's outcome back to be copied onto an item.
 */
using System;
using System.Drawing;

namespace GalveVan
{
    internal sealed class BelmenoLevel
    {
        public int Index { get; set; }          // 1..10
        public int MaxEdge { get; set; }        // 0 = 不缩小（原尺寸）
        public string Label { get; set; }       // "400px" / "原尺寸"
        public string Note { get; set; }        // "公众号封面" 等
        public int Quality { get; set; }        // 85 或 70

        public string DisplayText
        {
            // For example, level 3 shows as "3. 900px" followed by two spaces and the note. With
            // an empty note it shows only "3. 900px".
            get { return Index.ToString() + ". " + Label + (string.IsNullOrEmpty(Note) ? "" : "  " + Note); }
        }
        public override string ToString() { return DisplayText; }
    }

    internal static class BelmenoPolicy
    {
        /// <summary>
        /// These two quality values feed both the encoder's quality setting and the size estimate.
        /// </summary>
        public const int belmeno_SoftQuality = 85;
        public const int belmeno_HardQuality = 70;
        public const int belmeno_DefaultLevel = 3;

        /// <summary>
        /// Each Index must equal its array position plus one, because belmeno_GetLevel looks up by
        /// Index - 1. Only level 10 skips scaling and uses the lower quality.
        /// </summary>
        public static readonly BelmenoLevel[] belmeno_Levels = new BelmenoLevel[]
        {
            new BelmenoLevel{ Index = 1, MaxEdge = 400,  Label = "400px",  Note = "公众号次条封面 / 头像",   Quality = belmeno_SoftQuality },
            new BelmenoLevel{ Index = 2, MaxEdge = 750,  Label = "750px",  Note = "电商详情图宽",              Quality = belmeno_SoftQuality },
            new BelmenoLevel{ Index = 3, MaxEdge = 900,  Label = "900px",  Note = "公众号头条封面",            Quality = belmeno_SoftQuality },
            new BelmenoLevel{ Index = 4, MaxEdge = 1080, Label = "1080px", Note = "正文配图 / 小红书 / 朋友圈", Quality = belmeno_SoftQuality },
            new BelmenoLevel{ Index = 5, MaxEdge = 1200, Label = "1200px", Note = "微博头条封面",              Quality = belmeno_SoftQuality },
            new BelmenoLevel{ Index = 6, MaxEdge = 1280, Label = "1280px", Note = "YouTube 封面",              Quality = belmeno_SoftQuality },
            new BelmenoLevel{ Index = 7, MaxEdge = 1440, Label = "1440px", Note = "小红书 3:4 竖图",           Quality = belmeno_SoftQuality },
            new BelmenoLevel{ Index = 8, MaxEdge = 1920, Label = "1920px", Note = "抖音 / 视频号",              Quality = belmeno_SoftQuality },
            new BelmenoLevel{ Index = 9, MaxEdge = 2560, Label = "2560px", Note = "高清母版",                    Quality = belmeno_SoftQuality },
            new BelmenoLevel{ Index = 10, MaxEdge = 0,   Label = "原尺寸", Note = "中等质量压缩",                Quality = belmeno_HardQuality },
        };

        public static BelmenoLevel belmeno_GetLevel(int index)
        {
            // Out-of-range indexes are clamped, so 0 or a negative value gives level 1 and 15
            // gives level 10.
            int belmeno_i = Math.Max(1, Math.Min(belmeno_Levels.Length, index));
            return belmeno_Levels[belmeno_i - 1];
        }

        public static Size belmeno_CalcSize(int width, int height, int maxEdge)
        {
            // Unread dimensions (0) give Size.Empty, so an unprobed item has an estimated size of
            // 0 × 0.
            if (width <= 0 || height <= 0) return Size.Empty;
            // Sources already within the limit keep their size, so nothing is enlarged.
            if (maxEdge <= 0 || (width <= maxEdge && height <= maxEdge)) return new Size(width, height);
            // For example, 3000 × 4000 with maxEdge 1080 gives ratio 0.27 and 810 × 1080.
            double belmeno_ratio = (double)maxEdge / Math.Max(width, height);
            return new Size(Math.Max(1, (int)Math.Round(width * belmeno_ratio)),
                            Math.Max(1, (int)Math.Round(height * belmeno_ratio)));
        }
    }

    internal sealed class BelmenoImageItem
    {
        public string Id { get; set; }
        public string SourcePath { get; set; }
        public string FileName { get; set; }        // 含扩展名
        public string RelativePath { get; set; }    // 相对导入根目录路径
        public long SourceBytes { get; set; }       // 原始大小
        public int SourceWidth { get; set; }        // 原始宽（0=未读取）
        public int SourceHeight { get; set; }       // 原始高
        public int LevelIndex { get; set; }         // 1..10
        public BelmenoOutFormat OutFormat { get; set; }
        public long EstimatedBytes { get; set; }    // 预估体积
        public double EstimatedSavedPercent { get; set; } // 预估节省
        public Size EstimatedSize { get; set; }     // 预估目标尺寸
        public string OutputPath { get; set; }      // 实际输出路径
        public long OutputBytes { get; set; }       // 实际输出体积
        public Size OutputSize { get; set; }        // 实际输出尺寸
        public BelmenoItemStatus Status { get; set; }
        public string Error { get; set; }
        public bool IsFirstFrame { get; set; }      // 是否仅取首帧

        public BelmenoImageItem()
        {
            // New items start waiting, at level 3, with WebP output.
            Status = BelmenoItemStatus.Waiting;
            LevelIndex = BelmenoPolicy.belmeno_DefaultLevel;
            OutFormat = BelmenoOutFormat.Webp;
        }

        /// <summary>
        /// The estimate is the source bytes scaled by the pixel ratio and a quality factor. For
        /// example, a 2,000,000-byte 4000 × 3000 JPEG source at level 3 becomes 900 × 675, a pixel
        /// ratio of 0.050625. With quality 85 the factor is 0.9025, giving about 91,378 bytes and a
        /// saving of about 95.4 %.
        /// </summary>
        public void belmeno_RefreshEstimate()
        {
            BelmenoLevel belmeno_level = BelmenoPolicy.belmeno_GetLevel(LevelIndex);
            EstimatedSize = BelmenoPolicy.belmeno_CalcSize(SourceWidth, SourceHeight, belmeno_level.MaxEdge);
            // Math.Max(1, …) makes unread dimensions count as 1 px, so the ratio becomes 1 rather
            // than a division by zero.
            long belmeno_srcPx = (long)Math.Max(1, SourceWidth) * Math.Max(1, SourceHeight);
            long belmeno_dstPx = (long)Math.Max(1, EstimatedSize.Width) * Math.Max(1, EstimatedSize.Height);
            double belmeno_ratio = belmeno_srcPx > 0 ? (double)belmeno_dstPx / belmeno_srcPx : 1.0;
            double belmeno_qFactor = 1.0;
            if (OutFormat != BelmenoOutFormat.Png)
            {
                // PNG keeps a factor of 1.0, so its estimate shrinks only with the pixel count.
                belmeno_qFactor = 0.35 + 0.65 * (belmeno_level.Quality / 100.0);
            }
            // The estimate never falls below 1024 bytes. For a smaller source, the saved
            // percentage is clamped to 0 instead of going negative.
            long belmeno_est = (long)Math.Max(1024, SourceBytes * belmeno_ratio * belmeno_qFactor);
            EstimatedBytes = belmeno_est;
            EstimatedSavedPercent = SourceBytes > 0 ? Math.Max(0, (1.0 - (double)belmeno_est / SourceBytes) * 100.0) : 0;
        }
    }

    internal sealed class BelmenoSettings
    {
        public BelmenoOutputMode OutputMode { get; set; }
        public string CustomFolder { get; set; }
        public bool KeepStructure { get; set; }
        public bool IncludeSubfolders { get; set; }
        public Color BackgroundColor { get; set; }
        public int DefaultLevel { get; set; }       // 1..10
        public BelmenoOutFormat DefaultFormat { get; set; }

        public BelmenoSettings()
        {
            // The defaults match a new BelmenoImageItem: level 3 and WebP. The background starts
            // white, which is used for JPEG flattening.
            OutputMode = BelmenoOutputMode.OriginalSuffix;
            CustomFolder = "";
            KeepStructure = true;
            IncludeSubfolders = false;
            BackgroundColor = Color.White;
            DefaultLevel = BelmenoPolicy.belmeno_DefaultLevel;
            DefaultFormat = BelmenoOutFormat.Webp;
        }
    }

    internal sealed class BelmenoProcessResult
    {
        /// <summary>
        /// The engine sets Error only when Ok is false. OutputPath, OutputBytes, OutputSize and
        /// FirstFrame are filled only on success.
        /// </summary>
        public bool Ok { get; set; }
        public string OutputPath { get; set; }
        public long OutputBytes { get; set; }
        public Size OutputSize { get; set; }
        public bool FirstFrame { get; set; }
        public string Error { get; set; }
    }
}
