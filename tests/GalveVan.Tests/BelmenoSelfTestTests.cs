/*
 * Runs the command-line self test in process and checks both its console text and the files it
 * writes. One source image is converted at levels 1, 3 and 10 into each of the three formats.
 */
using System;
using System.IO;
using ImageMagick;
using Xunit;

namespace GalveVan
{
    [Collection("GalveVan")]
    public sealed class BelmenoSelfTestTests
    {
        private readonly BelmenoFixture belmeno_fixture;

        public BelmenoSelfTestTests(BelmenoFixture fixture)
        {
            belmeno_fixture = fixture;
        }

        private static string belmeno_Run(params string[] args)
        {
            // Console.Out is swapped for a StringWriter to capture everything the self test
            // prints. It is restored in finally, so a throwing run cannot leave later tests
            // writing into this buffer.
            TextWriter belmeno_old = Console.Out;
            StringWriter belmeno_out = new StringWriter();
            Console.SetOut(belmeno_out);
            try { BelmenoSelfTest.belmeno_Run(args); }
            finally { Console.SetOut(belmeno_old); }
            return belmeno_out.ToString();
        }

        [Fact]
        public void SelfTestWritesNineFilesSizedByLevel()
        {
            string belmeno_dir = belmeno_fixture.NewDir();
            string belmeno_src = BelmenoFixture.MakeImage(Path.Combine(belmeno_dir, "src.png"), 1200, 800);
            string belmeno_outDir = Path.Combine(belmeno_dir, "out");

            string belmeno_text = belmeno_Run("--selftest", belmeno_src, belmeno_outDir);

            Assert.Contains("OK 源图 1200x800", belmeno_text);
            // Three levels times three formats gives nine files, named
            // out_L{level}_{format}.{ext}.
            Assert.Equal(9, Directory.GetFiles(belmeno_outDir).Length);
            foreach (string belmeno_fmt in new[] { "Jpeg.jpg", "Webp.webp", "Png.png" })
            {
                // For a 1200-wide source, level 1 gives 400, level 3 gives 900, and level 10 keeps
                // the full 1200.
                Assert.Equal(400u, new MagickImageInfo(Path.Combine(belmeno_outDir, "out_L1_" + belmeno_fmt)).Width);
                Assert.Equal(900u, new MagickImageInfo(Path.Combine(belmeno_outDir, "out_L3_" + belmeno_fmt)).Width);
                Assert.Equal(1200u, new MagickImageInfo(Path.Combine(belmeno_outDir, "out_L10_" + belmeno_fmt)).Width);
            }
        }

        [Fact]
        public void SelfTestReportsUsageAndUnreadableImage()
        {
            // With only the flag, the usage text is printed. A file of plain text fails when its
            // dimensions are read.
            Assert.Contains("用法：", belmeno_Run("--selftest"));
            string belmeno_bad = Path.Combine(belmeno_fixture.NewDir(), "bad.png");
            File.WriteAllText(belmeno_bad, "not an image");
            Assert.Contains("FAIL 无法读取图片尺寸", belmeno_Run("--selftest", belmeno_bad, belmeno_fixture.NewDir()));
        }
    }
}
