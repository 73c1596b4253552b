/*
 * Drives a real MainForm through the test driver. Tests drop files, click cells and action icons,
 * perform menu items and send keys, then check the rows, toasts, settings file and written
 * outputs. Each form runs inside the fixture's Run, so all control work happens there. Each driver
 * is disposed at the end of its using block, and settings saved by one driver are read by the
 * next, as the last test checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace GalveVan
{
    /// <summary>
    /// One test a job of the main window, driven through the form's own handlers.
    /// </summary>
    [Collection("GalveVan")]
    public sealed class MainFormTests
    {
        private readonly BelmenoFixture belmeno_fixture;
        private readonly string belmeno_dir;

        public MainFormTests(BelmenoFixture fixture)
        {
            // xUnit builds this class anew for each test, so every test gets its own empty
            // directory for its images.
            belmeno_fixture = fixture;
            belmeno_dir = fixture.NewDir();
        }

        private string belmeno_Image(string name, int width)
        {
            // All test images are 800 high and only the width varies, so the level limits act on
            // the width.
            return BelmenoFixture.MakeImage(Path.Combine(belmeno_dir, name), width, 800);
        }

        private static ToolStripItem belmeno_MenuItem(MainForm form, string menu, string text)
        {
            // Finds the first item of the named context menu with exactly this text. First throws
            // if none matches, which fails the test.
            return BelmenoDriver.Get<ContextMenuStrip>(form, menu).Items.Cast<ToolStripItem>().First(i => i.Text == text);
        }

        [Fact]
        public void StartShowsEmptyListToolbarAndBottomBar()
        {
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver(null))
                {
                    Assert.Empty(belmeno_d.Items);
                    Assert.True(belmeno_d.Find<BelmenoFlatButton>("＋ 添加图片").Visible);
                    // The drop box starts on 源文件夹保存, the OriginalSuffix label. The batch bar stays
                    // hidden while no row is checked.
                    Assert.Equal("源文件夹保存", belmeno_d.Find<BelmenoDropBox>().Text);
                    Assert.True(belmeno_d.Find<BelmenoFlatButton>("开始处理").Visible);
                    Assert.False(BelmenoDriver.Get<Control>(belmeno_d.Form, "belmeno_batch").Visible);
                }
            });
            // The start's resolver, asked twice for Magick.NET.Core, hands out one copy.
            Delegate belmeno_resolve = BelmenoDriver.Get<Delegate>(AppDomain.CurrentDomain, "AssemblyResolve").GetInvocationList()
                .First(h => h.Method.DeclaringType.Assembly == typeof(Program).Assembly);
            // The request carries the full name of the assembly that defines MagickFormat, which
            // the next line confirms is Magick.NET.Core.
            ResolveEventArgs belmeno_args = new ResolveEventArgs(typeof(ImageMagick.MagickFormat).Assembly.FullName);
            Assert.Equal("Magick.NET.Core", new AssemblyName(belmeno_args.Name).Name);
            // Assert.Same compares references, so two separately loaded but identical copies would
            // fail.
            Assert.Same(belmeno_resolve.DynamicInvoke(null, belmeno_args), belmeno_resolve.DynamicInvoke(null, belmeno_args));
        }

        [Fact]
        public void DroppedFilesAndFoldersBecomeRowsAndDuplicatesAreSkipped()
        {
            string belmeno_a = belmeno_Image("a.png", 1200);
            string belmeno_copy = Path.Combine(belmeno_dir, "copy.png");
            // copy.png holds the same bytes as a.png under another name.
            File.Copy(belmeno_a, belmeno_copy);
            string belmeno_folder = Path.Combine(belmeno_dir, "F");
            BelmenoFixture.MakeImage(Path.Combine(belmeno_folder, "f1.png"), 300, 200);
            BelmenoFixture.MakeImage(Path.Combine(belmeno_folder, "sub", "f2.png"), 320, 200);
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver(null))
                {
                    // Without IncludeSubfolders only f1.png is taken from F, and sub/f2.png is
                    // ignored. The 1200-wide a.png estimates to 900 under the default level.
                    belmeno_d.Drop(belmeno_a, belmeno_folder);
                    Assert.Equal(new[] { "a.png", "f1.png" }, belmeno_d.Items.Select(i => i.FileName));
                    Assert.Equal(1200, belmeno_d.Items[0].SourceWidth);
                    Assert.Equal(900, belmeno_d.Items[0].EstimatedSize.Width);
                    Assert.Equal("新增 2 张，跳过重复 0 张", belmeno_d.Toast);
                    // Both are skipped, copy.png included although its path is new, so duplicates
                    // are not judged by path alone.
                    belmeno_d.Drop(belmeno_a, belmeno_copy);
                    Assert.Equal(2, belmeno_d.Items.Count);
                    Assert.Equal("新增 0 张，跳过重复 2 张", belmeno_d.Toast);
                }
                using (BelmenoDriver belmeno_d = new BelmenoDriver("IncludeSubfolders=True"))
                {
                    // With subfolders on, f2.png joins and records the folder under F it came from
                    // as its RelativePath.
                    belmeno_d.Drop(belmeno_folder);
                    Assert.Equal(2, belmeno_d.Items.Count);
                    Assert.Equal("sub", belmeno_d.Items.Single(i => i.FileName == "f2.png").RelativePath);
                }
            });
        }

        [Fact]
        public void ClickAtTheRightEndOfTheLevelColumnGivesLevelTen()
        {
            string belmeno_a = belmeno_Image("a.png", 1200);
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver(null))
                {
                    belmeno_d.Drop(belmeno_a);
                    long belmeno_before = belmeno_d.Items[0].EstimatedBytes;
                    // Column 3 is the level column. x 149 counts as its right end and maps to the
                    // top level, and the estimate is recomputed for the new level.
                    belmeno_d.ClickCell(0, 3, 149);
                    Assert.Equal(10, belmeno_d.Items[0].LevelIndex);
                    Assert.NotEqual(belmeno_before, belmeno_d.Items[0].EstimatedBytes);
                }
            });
        }

        [Fact]
        public void FormatMenuOfARowSetsItsFormat()
        {
            string belmeno_a = belmeno_Image("a.png", 1200);
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver(null))
                {
                    belmeno_d.Drop(belmeno_a);
                    // Clicking a row's format column opens belmeno_fmtMenu. The chosen item sets
                    // the format of that row only.
                    belmeno_d.ClickCell(0, 4, 40);
                    Assert.True(BelmenoDriver.Get<ContextMenuStrip>(belmeno_d.Form, "belmeno_fmtMenu").Visible);
                    belmeno_MenuItem(belmeno_d.Form, "belmeno_fmtMenu", "JPEG").PerformClick();
                    Assert.Equal(BelmenoOutFormat.Jpeg, belmeno_d.Items[0].OutFormat);
                }
            });
        }

        [Fact]
        public void BatchBarAppliesToCheckedRowsAndSavesTheDefaults()
        {
            string[] belmeno_files = { belmeno_Image("a.png", 1000), belmeno_Image("b.png", 1100), belmeno_Image("c.png", 1200) };
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver(null))
                {
                    belmeno_d.Drop(belmeno_files);
                    Control belmeno_batch = BelmenoDriver.Get<Control>(belmeno_d.Form, "belmeno_batch");
                    // x 22 in column 0 toggles a row's check box. Checking any row shows the batch
                    // bar.
                    belmeno_d.ClickCell(0, 0, 22);
                    belmeno_d.ClickCell(2, 0, 22);
                    Assert.True(belmeno_batch.Visible);
                    BelmenoSlider belmeno_slider = belmeno_d.Find<BelmenoSlider>();
                    // The slider is pressed at its last pixel for level 10. The segment is pressed
                    // at x 10, inside the first segment, which starts at x 2, for PNG.
                    BelmenoDriver.Mouse(belmeno_slider, belmeno_slider.Width - 1, 15);
                    BelmenoDriver.Mouse(belmeno_d.Find<BelmenoSegment>(), 10, 15);
                    belmeno_d.Click("应用到选中");
                    // Only rows 0 and 2 change, while row 1 keeps 3 and WEBP. The applied values
                    // also become the saved defaults, written as DefaultLevel=10 and
                    // DefaultFormat=0.
                    Assert.Equal(new[] { 10, 3, 10 }, belmeno_d.Items.Select(i => i.LevelIndex));
                    Assert.Equal(new[] { BelmenoOutFormat.Png, BelmenoOutFormat.Webp, BelmenoOutFormat.Png }, belmeno_d.Items.Select(i => i.OutFormat).ToArray());
                    string belmeno_ini = File.ReadAllText(BelmenoDriver.ConfigPath);
                    Assert.Contains("DefaultLevel=10", belmeno_ini);
                    Assert.Contains("DefaultFormat=0", belmeno_ini);
                    // Row −1 is the header. The first click checks all three rows; the second
                    // clears them all and hides the batch bar again.
                    belmeno_d.ClickCell(-1, 0, 22);
                    Assert.Equal(3, belmeno_d.Form.belmeno_checkedIds.Count);
                    belmeno_d.ClickCell(-1, 0, 22);
                    Assert.False(belmeno_batch.Visible);
                }
            });
        }

        [Fact]
        public void TrashIconRemovesTheRowAndTheFileCanBeAddedAgain()
        {
            string belmeno_a = belmeno_Image("a.png", 1200);
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver(null))
                {
                    belmeno_d.Drop(belmeno_a);
                    // Action icon 1 is the trash. After removal the same path is accepted again,
                    // so a removed row no longer counts as a duplicate.
                    belmeno_d.ClickAct(0, 1);
                    Assert.Empty(belmeno_d.Items);
                    belmeno_d.Drop(belmeno_a);
                    Assert.Single(belmeno_d.Items);
                }
            });
        }

        [Fact]
        public void FolderIconAsksExplorerToSelectTheSourceThenTheOutput()
        {
            string belmeno_a = belmeno_Image("a.png", 1200);
            string belmeno_bin = belmeno_fixture.NewDir();
            string belmeno_calls = Path.Combine(belmeno_bin, "calls.txt");
            string belmeno_recorder = Path.Combine(belmeno_bin, "explorer.exe");
            // A shell script named explorer.exe is made executable and put first on PATH, so the
            // form's Explorer launches run it instead. Each argument line it receives is appended
            // to calls.txt.
            File.WriteAllText(belmeno_recorder, "#!/bin/sh\necho \"$*\" >> '" + belmeno_calls + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + belmeno_recorder).WaitForExit();
            string belmeno_path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", belmeno_bin + Path.PathSeparator + belmeno_path);
            try
            {
                belmeno_fixture.Run(() =>
                {
                    using (BelmenoDriver belmeno_d = new BelmenoDriver(null))
                    {
                        belmeno_d.Drop(belmeno_a);
                        // Before processing, icon 2 selects the source. Pump waits until the
                        // recorder has written its line, because the launched process runs on its
                        // own.
                        belmeno_d.ClickAct(0, 2);
                        BelmenoDriver.Pump(() => File.Exists(belmeno_calls) && File.ReadAllLines(belmeno_calls).Length == 1);
                        belmeno_d.Process();
                        // After a run the same icon selects the output, a_galvevan.webp beside the
                        // source.
                        belmeno_d.ClickAct(0, 2);
                        BelmenoDriver.Pump(() => File.ReadAllLines(belmeno_calls).Length == 2);
                        string[] belmeno_lines = File.ReadAllLines(belmeno_calls);
                        // Quotes are stripped because the form passes the path inside quotes.
                        Assert.Equal("/select," + belmeno_a, belmeno_lines[0].Replace("\"", ""));
                        Assert.Equal("/select," + Path.Combine(belmeno_dir, "a_galvevan.webp"), belmeno_lines[1].Replace("\"", ""));
                    }
                });
            }
            finally
            {
                // PATH is restored in finally so later tests find the usual programs.
                Environment.SetEnvironmentVariable("PATH", belmeno_path);
            }
        }

        [Fact]
        public void EyeIconOpensThePreviewAndEscOrExitClosesIt()
        {
            string belmeno_a = belmeno_Image("a.png", 1200);
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver(null))
                {
                    belmeno_d.Drop(belmeno_a);
                    Control belmeno_overlay = BelmenoDriver.Get<Control>(belmeno_d.Form, "belmeno_overlay");
                    // Icon 0 opens the preview overlay, and Escape closes it.
                    belmeno_d.ClickAct(0, 0);
                    Assert.True(belmeno_overlay.Visible);
                    belmeno_d.Key(Keys.Escape);
                    Assert.False(belmeno_overlay.Visible);

                    belmeno_d.ClickAct(0, 0);
                    int belmeno_split = BelmenoDriver.Get<int>(belmeno_overlay, "belmeno_splitX");
                    int belmeno_y = belmeno_overlay.Height / 2;
                    // Pressing at the current split and dragging 100 pixels left moves the split
                    // by exactly that much.
                    BelmenoDriver.Call(belmeno_overlay, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, belmeno_split, belmeno_y, 0));
                    BelmenoDriver.Call(belmeno_overlay, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, belmeno_split - 100, belmeno_y, 0));
                    Assert.Equal(belmeno_split - 100, BelmenoDriver.Get<int>(belmeno_overlay, "belmeno_splitX"));
                    // A click 50 pixels from the right edge at y 28 hits the overlay's exit and
                    // hides it.
                    BelmenoDriver.Mouse(belmeno_overlay, belmeno_overlay.Width - 50, 28);
                    Assert.False(belmeno_overlay.Visible);
                }
            });
        }

        [Fact]
        public void ModeMenuSetsTheModeAndTargetFolderKeepsTheRelativePath()
        {
            string belmeno_folder = Path.Combine(belmeno_dir, "F");
            BelmenoFixture.MakeImage(Path.Combine(belmeno_folder, "f1.png"), 300, 200);
            BelmenoFixture.MakeImage(Path.Combine(belmeno_folder, "sub", "f2.png"), 320, 200);
            string belmeno_target = belmeno_fixture.NewDir();
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver("CustomFolder=" + belmeno_target + "\nIncludeSubfolders=True"))
                {
                    BelmenoDropBox belmeno_box = belmeno_d.Find<BelmenoDropBox>();
                    BelmenoOutputMode[] belmeno_modes = { BelmenoOutputMode.Overwrite, BelmenoOutputMode.OriginalSuffix, BelmenoOutputMode.CustomFolder };
                    string[] belmeno_texts = { "覆盖源文件", "源文件夹保存", "选择目标文件夹" };
                    for (int belmeno_i = 0; belmeno_i < 3; belmeno_i++)
                    {
                        // Each click on the drop box opens belmeno_modeMenu. Choosing an item
                        // updates both the box text and the saved OutputMode, in the order
                        // Overwrite, OriginalSuffix, CustomFolder.
                        BelmenoDriver.Call(belmeno_box, "OnClick", EventArgs.Empty);
                        Assert.True(BelmenoDriver.Get<ContextMenuStrip>(belmeno_d.Form, "belmeno_modeMenu").Visible);
                        belmeno_MenuItem(belmeno_d.Form, "belmeno_modeMenu", belmeno_texts[belmeno_i]).PerformClick();
                        Assert.Equal(belmeno_texts[belmeno_i], belmeno_box.Text);
                        Assert.Equal(belmeno_modes[belmeno_i], BelmenoDriver.Get<BelmenoSettings>(belmeno_d.Form, "belmeno_settings").OutputMode);
                    }
                    // The loop ends on CustomFolder, so processing writes into the target with no
                    // suffix and rebuilds sub for f2.
                    belmeno_d.Drop(belmeno_folder);
                    belmeno_d.Process();
                    Assert.True(File.Exists(Path.Combine(belmeno_target, "f1.webp")));
                    Assert.True(File.Exists(Path.Combine(belmeno_target, "sub", "f2.webp")));
                }
            });
        }

        [Fact]
        public void ProcessWritesOutputsReportsFailuresAndCancels()
        {
            string belmeno_a = belmeno_Image("a.png", 1200);
            string belmeno_b = belmeno_Image("b.png", 1000);
            string belmeno_c = belmeno_Image("c.png", 900);
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver(null))
                {
                    belmeno_d.Drop(belmeno_a, belmeno_b);
                    // Null here means no summary dialog came up for this all-success run.
                    Assert.Null(belmeno_d.Process());
                    Assert.Equal("处理完成：全部成功", belmeno_d.Toast);
                    Assert.All(belmeno_d.Items, i => Assert.Equal(BelmenoItemStatus.Done, i.Status));
                    Assert.True(File.Exists(Path.Combine(belmeno_dir, "a_galvevan.webp")));

                    // The second run finds a's output in the way; c, dropped while it runs,
                    // waits for the next run and is not counted.
                    File.Delete(Path.Combine(belmeno_dir, "b_galvevan.webp"));
                    // The summary is answered with 确定, and c is dropped while the run is in
                    // progress.
                    string belmeno_summary = belmeno_d.Process("确定", () => belmeno_d.Drop(belmeno_c));
                    Assert.Equal(BelmenoItemStatus.Failed, belmeno_d.Items[0].Status);
                    Assert.Equal(BelmenoItemStatus.Done, belmeno_d.Items[1].Status);
                    Assert.Equal(BelmenoItemStatus.Waiting, belmeno_d.Items[2].Status);
                    Assert.Contains("成功 1 张，失败 1 张", belmeno_summary);
                    Assert.Contains("a.png：", belmeno_summary);

                    // This starts a run and cancels it. Pump waits until the busy flag clears
                    // before the toast is checked.
                    belmeno_d.Click("开始处理");
                    belmeno_d.Click("取消");
                    BelmenoDriver.Pump(() => !BelmenoDriver.Get<bool>(belmeno_d.Form, "belmeno_busy"));
                    Assert.Equal("已取消", belmeno_d.Toast);
                }
            });
        }

        [Fact]
        public void OverwriteAsksFirstAndChangesNothingWhenDeclined()
        {
            string belmeno_a = belmeno_Image("a.png", 1200);
            byte[] belmeno_before = File.ReadAllBytes(belmeno_a);
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver("OutputMode=2"))
                {
                    belmeno_d.Drop(belmeno_a);
                    // Mode 2 is Overwrite, so Process first meets the confirmation naming one
                    // file. Declining leaves both the bytes and the Waiting status untouched.
                    Assert.Contains("将覆盖 1 个源文件", belmeno_d.Process("取消"));
                    Assert.Equal(belmeno_before, File.ReadAllBytes(belmeno_a));
                    Assert.Equal(BelmenoItemStatus.Waiting, belmeno_d.Items[0].Status);
                    // Confirming lets the run overwrite the source in place.
                    belmeno_d.Process("确认覆盖");
                    Assert.Equal(BelmenoItemStatus.Done, belmeno_d.Items[0].Status);
                    Assert.NotEqual(belmeno_before, File.ReadAllBytes(belmeno_a));
                }
            });
        }

        [Fact]
        public void ResetReturnsRowsToTheDefaultsAndClearEmptiesTheList()
        {
            string belmeno_a = belmeno_Image("a.png", 1200);
            belmeno_fixture.Run(() =>
            {
                // Format 1 is JPEG in the segment order, so the defaults are level 5 and JPEG.
                using (BelmenoDriver belmeno_d = new BelmenoDriver("DefaultLevel=5\nDefaultFormat=1"))
                {
                    belmeno_d.Drop(belmeno_a);
                    belmeno_d.ClickCell(0, 3, 149);
                    belmeno_MenuItem(belmeno_d.Form, "belmeno_fmtMenu", "PNG").PerformClick();
                    // 重置参数 returns the row to the configured defaults after its level and format
                    // were changed. 清空 then removes every row.
                    belmeno_d.Click("重置参数");
                    Assert.Equal(5, belmeno_d.Items[0].LevelIndex);
                    Assert.Equal(BelmenoOutFormat.Jpeg, belmeno_d.Items[0].OutFormat);
                    belmeno_d.Click("清空");
                    Assert.Empty(belmeno_d.Items);
                }
            });
        }

        [Fact]
        public void SettingsChangedInOneFormAreReadByTheNext()
        {
            belmeno_fixture.Run(() =>
            {
                using (BelmenoDriver belmeno_d = new BelmenoDriver(null))
                {
                    // Picking a mode in the first form saves it, and the next driver shows the
                    // same mode read back from the config.
                    belmeno_MenuItem(belmeno_d.Form, "belmeno_modeMenu", "覆盖源文件").PerformClick();
                }
                using (BelmenoDriver belmeno_d = new BelmenoDriver(null, true))
                {
                    Assert.Equal("覆盖源文件", belmeno_d.Find<BelmenoDropBox>().Text);
                }
            });
        }
    }
}
