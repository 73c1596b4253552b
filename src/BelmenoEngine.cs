/*
 * Converts one image file into a JPEG, WebP or PNG scaled to a compression level, using
 * Magick.NET. belmeno_IsImageFile filters candidates by extension, and belmeno_TryProbe reads
 * width and height, returning false instead of throwing. belmeno_Process decodes only the first
 * frame. It applies orientation, shrinks the image to the level's longest edge, keeps the ICC
 * profile and strips EXIF. It encodes to a uniquely named temp file beside the target and then
 * moves that file into place. Conversion failures come back as a BelmenoProcessResult with Ok
 * false and the exception message. belmeno_OutputExtension gives the file extension that matches
 * each output format.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using ImageMagick;

namespace GalveVan
{
    internal static class BelmenoEngine
    {
        /// <summary>
        /// Entries are lowercase with a leading dot, because callers compare them against a
        /// lowercased Path.GetExtension result, so "PHOTO.JPG" matches.
        /// </summary>
        private static readonly string[] belmeno_InputExts = new string[]
        {
            ".jpg", ".jpeg", ".png", ".webp", ".bmp", ".gif", ".tif", ".tiff", ".heic", ".heif"
        };

        public static bool belmeno_IsImageFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // A path with no extension yields "", which is not in the list, so the method returns
            // false.
            string belmeno_ext = Path.GetExtension(path).ToLowerInvariant();
            return belmeno_InputExts.Contains(belmeno_ext);
        }

        public static bool belmeno_TryProbe(string path, out int width, out int height)
        {
            // Both outputs are zeroed first, so any failure leaves them at 0 × 0. Any exception
            // from reading, such as a missing or unsupported file, becomes false.
            width = 0; height = 0;
            try
            {
                MagickImageInfo belmeno_info = new MagickImageInfo(path);
                if (belmeno_info == null || belmeno_info.Width <= 0 || belmeno_info.Height <= 0) return false;
                width = (int)belmeno_info.Width;
                height = (int)belmeno_info.Height;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static BelmenoProcessResult belmeno_Process(BelmenoImageItem item, BelmenoSettings settings)
        {
            BelmenoProcessResult belmeno_res = new BelmenoProcessResult();
            BelmenoLevel belmeno_level = BelmenoPolicy.belmeno_GetLevel(item.LevelIndex);
            string belmeno_outPath = item.OutputPath;
            // The target path gets a ".tmp." suffix and 32 hex digits, so a partial encode never
            // sits under the final name and parallel runs cannot collide.
            string belmeno_tempPath = belmeno_outPath + ".tmp." + Guid.NewGuid().ToString("N");
            try
            {
                // GIF is detected by source extension only. Only the first frame is encoded, and
                // this flag ends up in the result's FirstFrame.
                bool belmeno_isGif = Path.GetExtension(item.SourcePath).ToLowerInvariant() == ".gif";
                // The temp file is written beside the target, so its folder must exist first.
                string belmeno_destDir = Path.GetDirectoryName(belmeno_outPath);
                if (!string.IsNullOrEmpty(belmeno_destDir)) Directory.CreateDirectory(belmeno_destDir);
                using (MagickImageCollection belmeno_frames = new MagickImageCollection(item.SourcePath))
                {
                    if (belmeno_frames.Count == 0) throw new InvalidDataException("图片无有效帧");
                    // Work happens on a separate image built from frame 0, and the remaining
                    // frames are discarded with the collection.
                    using (MagickImage belmeno_first = new MagickImage(belmeno_frames[0]))
                    {
                        // Orientation is applied before measuring, so the target size uses the
                        // upright dimensions. Without this, removing EXIF below would leave
                        // rotated photos sideways.
                        belmeno_first.AutoOrient();
                        IImageProfile belmeno_icc = null;
                        try { belmeno_icc = belmeno_first.GetProfile("ICC"); } catch { belmeno_icc = null; }
                        // For example, a 4000 × 3000 source at level 3 (MaxEdge 900) gives 900 ×
                        // 675. Level 10 (MaxEdge 0) keeps the size.
                        Size belmeno_target = BelmenoPolicy.belmeno_CalcSize((int)belmeno_first.Width, (int)belmeno_first.Height, belmeno_level.MaxEdge);
                        if (belmeno_target.Width != belmeno_first.Width || belmeno_target.Height != belmeno_first.Height)
                        {
                            // Greater = true only shrinks and never enlarges. Because the aspect
                            // ratio is kept, the geometry acts as a bounding box.
                            belmeno_first.Resize(new MagickGeometry((uint)belmeno_target.Width, (uint)belmeno_target.Height) { IgnoreAspectRatio = false, Greater = true });
                        }
                        if (belmeno_icc != null)
                        {
                            try { belmeno_first.SetProfile(belmeno_icc); } catch { }
                        }
                        if (item.OutFormat == BelmenoOutFormat.Jpeg)
                        {
                            // JPEG cannot store alpha, so transparent pixels are flattened onto
                            // the RGB of settings.BackgroundColor. That colour's own alpha is
                            // ignored.
                            if (belmeno_first.HasAlpha)
                            {
                                belmeno_first.BackgroundColor = new MagickColor(settings.BackgroundColor.R,
                                                                              settings.BackgroundColor.G,
                                                                              settings.BackgroundColor.B);
                                belmeno_first.Alpha(AlphaOption.Remove);
                            }
                            belmeno_first.Quality = (uint)belmeno_level.Quality;
                        }
                        else if (item.OutFormat == BelmenoOutFormat.Webp)
                        {
                            belmeno_first.Quality = (uint)belmeno_level.Quality;
                        }
                        else
                        {
                            belmeno_first.Quality = 100; // PNG 忽略
                        }
                        // EXIF is removed only after AutoOrient has baked in the rotation, so
                        // dropping the orientation tag changes nothing visually.
                        belmeno_first.RemoveProfile("exif");
                        MagickFormat belmeno_fmt = item.OutFormat == BelmenoOutFormat.Jpeg ? MagickFormat.Jpeg
                                              : item.OutFormat == BelmenoOutFormat.Webp ? MagickFormat.WebP
                                              : MagickFormat.Png;
                        belmeno_first.Write(belmeno_tempPath, belmeno_fmt);
                    }
                }

                // A missing or empty temp file counts as a failure. The catch block then deletes
                // any leftover temp.
                if (!File.Exists(belmeno_tempPath) || new FileInfo(belmeno_tempPath).Length <= 0)
                {
                    throw new IOException("编码结果为空");
                }
                // File.Move throws if the destination exists, so only Overwrite mode replaces an
                // existing file. In other modes an existing target makes the item fail.
                if (settings.OutputMode == BelmenoOutputMode.Overwrite && File.Exists(belmeno_outPath))
                {
                    File.Delete(belmeno_outPath);
                }
                File.Move(belmeno_tempPath, belmeno_outPath);
                belmeno_res.Ok = true;
                belmeno_res.OutputPath = belmeno_outPath;
                belmeno_res.OutputBytes = new FileInfo(belmeno_outPath).Length;
                // This size is computed from the item's recorded source dimensions, not read back
                // from the written file.
                belmeno_res.OutputSize = BelmenoPolicy.belmeno_CalcSize(item.SourceWidth, item.SourceHeight, belmeno_level.MaxEdge);
                belmeno_res.FirstFrame = belmeno_isGif;
                return belmeno_res;
            }
            catch (Exception belmeno_ex)
            {
                belmeno_res.Ok = false;
                belmeno_res.Error = belmeno_ex.Message;
                // Cleanup is best effort, so an error here does not replace the original message.
                try { if (File.Exists(belmeno_tempPath)) File.Delete(belmeno_tempPath); } catch { }
                return belmeno_res;
            }
        }

        public static string belmeno_OutputExtension(BelmenoOutFormat format)
        {
            // Any value other than Png or Jpeg falls to ".webp".
            switch (format)
            {
                case BelmenoOutFormat.Png: return ".png";
                case BelmenoOutFormat.Jpeg: return ".jpg";
                default: return ".webp";
            }
        }
    }
}
