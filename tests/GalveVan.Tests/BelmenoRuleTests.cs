/*
 * Tests the standalone rules: size and level arithmetic, size estimates, single-image conversion
 * through ImageMagick, output paths, settings parsing, text truncation and byte formatting. Each
 * test that touches files gets its own directory from the shared fixture. The collection attribute
 * puts these tests in one xUnit collection with the other test classes, so they do not run in
 * parallel with them. Private form methods are reached through the driver by name.
 */
using System.Drawing;
using System.IO;
using System.Runtime.Serialization;
using ImageMagick;
using Xunit;

namespace GalveVan
{
    /// <summary>
    /// The rules the jobs rest on.
    /// </summary>
    [Collection("GalveVan")]
    public sealed class BelmenoRuleTests
    {
        private readonly BelmenoFixture belmeno_fixture;

        public BelmenoRuleTests(BelmenoFixture fixture)
        {
            belmeno_fixture = fixture;
        }

        [Fact]
        public void CalcSizeShrinksKeepingTheAspectAndLevelsClamp()
        {
            // 4000×3000 with a 900 limit gives 3000 × 900 / 4000 = 675, so the width meets the
            // limit and the aspect holds. A source already within the limit, like 300×200, stays
            // as is.
            Assert.Equal(new Size(900, 675), BelmenoPolicy.belmeno_CalcSize(4000, 3000, 900));
            Assert.Equal(new Size(300, 200), BelmenoPolicy.belmeno_CalcSize(300, 200, 900));
            // 10000×2 scaled to 400 wide would be 0.08 high; the expected 1 shows the height never
            // drops below one pixel. Levels 0 and 11 clamp to the ends of the 1 to 10 range.
            Assert.Equal(new Size(400, 1), BelmenoPolicy.belmeno_CalcSize(10000, 2, 400));
            Assert.Equal(1, BelmenoPolicy.belmeno_GetLevel(0).Index);
            Assert.Equal(10, BelmenoPolicy.belmeno_GetLevel(11).Index);
        }

        [Fact]
        public void EstimateIgnoresQualityForPngAndHasAOneKilobyteFloor()
        {
            BelmenoImageItem belmeno_item = new BelmenoImageItem { SourceBytes = 400000, SourceWidth = 1800, SourceHeight = 900, OutFormat = BelmenoOutFormat.Png };
            belmeno_item.belmeno_RefreshEstimate();
            // For PNG the estimate is exactly 100000, a quarter of the 400000-byte source, with no
            // quality factor applied.
            Assert.Equal(100000, belmeno_item.EstimatedBytes);
            belmeno_item.OutFormat = BelmenoOutFormat.Webp;
            belmeno_item.belmeno_RefreshEstimate();
            // WEBP adds a quality factor, and the range allows for rounding either way.
            Assert.InRange(belmeno_item.EstimatedBytes, 90249, 90250);
            belmeno_item.SourceBytes = 500;
            belmeno_item.belmeno_RefreshEstimate();
            // At 500 source bytes the estimate is lifted to the 1024-byte floor. That exceeds the
            // source, and the saving is expected to read 0.
            Assert.Equal(1024, belmeno_item.EstimatedBytes);
            Assert.Equal(0, belmeno_item.EstimatedSavedPercent);
        }

        [Fact]
        public void ProcessOfAnUnreadableSourceFailsAndLeavesNoTempFile()
        {
            string belmeno_dir = belmeno_fixture.NewDir();
            string belmeno_bad = Path.Combine(belmeno_dir, "bad.png");
            // Plain text under a .png name cannot be decoded. Afterwards the directory must hold
            // only this source, so neither the output nor any temporary file is left behind.
            File.WriteAllText(belmeno_bad, "not an image");
            BelmenoImageItem belmeno_item = new BelmenoImageItem { SourcePath = belmeno_bad, OutputPath = Path.Combine(belmeno_dir, "out.webp") };
            BelmenoProcessResult belmeno_res = BelmenoEngine.belmeno_Process(belmeno_item, new BelmenoSettings());
            Assert.False(belmeno_res.Ok);
            Assert.NotEmpty(belmeno_res.Error);
            Assert.Equal(new[] { belmeno_bad }, Directory.GetFiles(belmeno_dir));
        }

        [Fact]
        public void ProcessFlattensAlphaOntoTheBackgroundForJpegAndAppliesExifOrientation()
        {
            string belmeno_dir = belmeno_fixture.NewDir();
            string belmeno_clear = Path.Combine(belmeno_dir, "clear.png");
            using (MagickImage belmeno_image = new MagickImage("gradient:red-blue", 40, 20))
            {
                // Setting alpha to 0 on every pixel makes the PNG fully transparent, so after
                // flattening only the background colour can show.
                belmeno_image.Alpha(AlphaOption.Set);
                belmeno_image.Evaluate(Channels.Alpha, EvaluateOperator.Set, 0);
                belmeno_image.Write(belmeno_clear);
            }
            string belmeno_turned = Path.Combine(belmeno_dir, "turned.jpg");
            using (MagickImage belmeno_image = new MagickImage(MagickColors.Blue, 40, 20))
            {
                ExifProfile belmeno_exif = new ExifProfile();
                // EXIF orientation 6 marks the 40×20 image as needing a quarter turn. It is stored
                // both in the profile and in the image's own orientation.
                belmeno_exif.SetValue(ExifTag.Orientation, (ushort)6);
                belmeno_image.SetProfile(belmeno_exif);
                belmeno_image.Orientation = OrientationType.RightTop;
                belmeno_image.Write(belmeno_turned);
            }
            BelmenoSettings belmeno_settings = new BelmenoSettings { BackgroundColor = Color.Red };
            foreach (string belmeno_src in new[] { belmeno_clear, belmeno_turned })
            {
                // Level 10 is used so neither image is scaled and the output dimensions come from
                // orientation alone.
                BelmenoImageItem belmeno_item = new BelmenoImageItem { SourcePath = belmeno_src, LevelIndex = 10, OutFormat = BelmenoOutFormat.Jpeg, OutputPath = belmeno_src + ".out.jpg" };
                Assert.True(BelmenoEngine.belmeno_Process(belmeno_item, belmeno_settings).Ok);
            }
            using (MagickImage belmeno_out = new MagickImage(belmeno_clear + ".out.jpg"))
            {
                IMagickColor<byte> belmeno_px = belmeno_out.GetPixels().GetPixel(5, 5).ToColor();
                // The pixel at (5,5) must be nearly pure red, the configured background, rather
                // than the gradient hidden under zero alpha.
                Assert.True(belmeno_px.R > 240 && belmeno_px.G < 20 && belmeno_px.B < 20);
            }
            MagickImageInfo belmeno_info = new MagickImageInfo(belmeno_turned + ".out.jpg");
            // Applying orientation 6 swaps the sides, so 40×20 becomes 20×40.
            Assert.Equal(20u, belmeno_info.Width);
            Assert.Equal(40u, belmeno_info.Height);
        }

        [Fact]
        public void OutputPathFollowsTheMode()
        {
            string belmeno_out = Path.Combine(belmeno_fixture.Root, "out");
            string belmeno_src = Path.Combine(belmeno_fixture.Root, "in", "trip", "photo.jpg");
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver("CustomFolder=" + belmeno_out))
                {
                    BelmenoImageItem belmeno_item = new BelmenoImageItem { SourcePath = belmeno_src, RelativePath = "trip", OutFormat = BelmenoOutFormat.Png };
                    // OriginalSuffix keeps the source folder, adds _galvevan to the name and takes
                    // the extension of the chosen format.
                    Assert.Equal(Path.Combine(belmeno_fixture.Root, "in", "trip", "photo_galvevan.png"),
                        BelmenoDriver.Call(belmeno_d.Form, "belmeno_ResolveOutputPath", belmeno_item, BelmenoOutputMode.OriginalSuffix));
                    // Overwrite returns the source path unchanged, extension included, even though
                    // the format is PNG.
                    Assert.Equal(belmeno_src, BelmenoDriver.Call(belmeno_d.Form, "belmeno_ResolveOutputPath", belmeno_item, BelmenoOutputMode.Overwrite));
                    // CustomFolder rebuilds the item's RelativePath under the custom folder and
                    // keeps the plain name with the new extension.
                    Assert.Equal(Path.Combine(belmeno_out, "trip", "photo.png"),
                        BelmenoDriver.Call(belmeno_d.Form, "belmeno_ResolveOutputPath", belmeno_item, BelmenoOutputMode.CustomFolder));
                }
            });
        }

        [Fact]
        public void SettingsWithABadValueKeepTheKeysReadBeforeIt()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BelmenoDriver.ConfigPath));
            // DefaultLevel=many is not a number. DefaultFormat=0 after it would select PNG, the
            // first segment index, yet WEBP is expected. So reading stops at the bad line, while
            // OutputMode=2, read before it, is kept.
            File.WriteAllText(BelmenoDriver.ConfigPath, "OutputMode=2\nDefaultLevel=many\nDefaultFormat=0\n");
            // The static loader is called by name on the type, so no form instance is needed.
            BelmenoSettings belmeno_s = (BelmenoSettings)BelmenoDriver.Call(typeof(MainForm), "belmeno_LoadSettings");
            Assert.Equal(BelmenoOutputMode.Overwrite, belmeno_s.OutputMode);
            Assert.Equal(BelmenoPolicy.belmeno_DefaultLevel, belmeno_s.DefaultLevel);
            Assert.Equal(BelmenoOutFormat.Webp, belmeno_s.DefaultFormat);
        }

        [Fact]
        public void TruncateMiddleKeepsTheExtensionAndNeverGrows()
        {
            string belmeno_name = "a_very_long_photo_name_from_the_camera_roll.jpeg";
            using (Bitmap belmeno_bmp = new Bitmap(1, 1))
            using (Graphics belmeno_g = Graphics.FromImage(belmeno_bmp))
            {
                // At 120 pixels in Font9 the name cannot fit. The middle is replaced by an
                // ellipsis while the extension survives.
                string belmeno_cut = BelmenoUI.TruncateMiddle(belmeno_g, belmeno_name, BelmenoUI.Font9, 120);
                Assert.EndsWith(".jpeg", belmeno_cut);
                Assert.Contains("…", belmeno_cut);
                Assert.True(belmeno_cut.Length < belmeno_name.Length);
                // Even at 4 pixels, too narrow for any text, the result is still shorter than the
                // input. A null name yields an empty string.
                Assert.True(BelmenoUI.TruncateMiddle(belmeno_g, belmeno_name, BelmenoUI.Font9, 4).Length < belmeno_name.Length);
                Assert.Equal("", BelmenoUI.TruncateMiddle(belmeno_g, null, BelmenoUI.Font9, 120));
            }
        }

        [Fact]
        public void FormatBytesSwitchesUnitsAt1024()
        {
            // Below 1024 the value is shown in whole bytes. 1536 is 1.5 KB and is shown rounded to
            // 2 with no decimals. 1572864 is exactly 1.5 × 1024 × 1024 and is shown in MB with two
            // decimals.
            Assert.Equal("1023B", MainForm.belmeno_FormatBytes(1023));
            Assert.Equal("2KB", MainForm.belmeno_FormatBytes(1536));
            Assert.Equal("1.50MB", MainForm.belmeno_FormatBytes(1572864));
        }

        [Fact]
        public void DropTextShowsADashForFailuresAndHalfAPercentOrLess()
        {
            // The form is created without running its constructor, which shows belmeno_DropText
            // needs no window state.
            MainForm belmeno_form = (MainForm)FormatterServices.GetUninitializedObject(typeof(MainForm));
            Assert.Equal("—", belmeno_form.belmeno_DropText(new BelmenoImageItem { Status = BelmenoItemStatus.Failed }));
            // 1000 to 996 saves 0.4 %, half a percent or less, so it shows a dash. 994 saves 0.6
            // %, which rounds to 1 %. An item that is not done shows its estimated saving instead.
            Assert.Equal("—", belmeno_form.belmeno_DropText(new BelmenoImageItem { Status = BelmenoItemStatus.Done, SourceBytes = 1000, OutputBytes = 996 }));
            Assert.Equal("↓ 1%", belmeno_form.belmeno_DropText(new BelmenoImageItem { Status = BelmenoItemStatus.Done, SourceBytes = 1000, OutputBytes = 994 }));
            Assert.Equal("↓ 40%", belmeno_form.belmeno_DropText(new BelmenoImageItem { EstimatedSavedPercent = 40 }));
        }
    }
}
