/*
 * Runs a console self-test: it probes the source image's dimensions, then sends that image through
 * BelmenoEngine once for every pairing of three output formats and three levels, printing one OK
 * or FAIL line for each. Every run builds its own item and settings, so no state carries from one
 * run to the next.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace GalveVan
{
    internal static class BelmenoSelfTest
    {
        public static void belmeno_Run(string[] args)
        {
            Console.WriteLine("青禾图片压缩器 自测 " + belmeno_VersionText());
            // Index 0 holds the switch itself, so the source path and output directory need at
            // least three arguments.
            if (args.Length < 3)
            {
                Console.WriteLine("用法：GalveVan.exe --selftest <源图片> <输出目录>");
                return;
            }
            
            string sourcePath = args[1];
            string outDir = args[2];
            // Created up front so every output path below lands in an existing folder.
            Directory.CreateDirectory(outDir);
            
            int sw, sh;
            // A failed probe ends the test before any of the nine runs.
            if (!BelmenoEngine.belmeno_TryProbe(sourcePath, out sw, out sh))
            {
                Console.WriteLine("FAIL 无法读取图片尺寸: " + sourcePath);
                return;
            }
            Console.WriteLine("OK 源图 " + sw + "x" + sh);
            
            BelmenoOutFormat[] formats = new BelmenoOutFormat[] { BelmenoOutFormat.Jpeg, BelmenoOutFormat.Webp, BelmenoOutFormat.Png };
            int[] levels = new int[] { 1, 3, 10 };
            foreach(BelmenoOutFormat fmt in formats)
            {
                foreach(int level in levels)
                {
                    BelmenoImageItem item = new BelmenoImageItem();
                    item.SourcePath = sourcePath;
                    item.SourceBytes = new FileInfo(sourcePath).Length;
                    item.SourceWidth = sw;
                    item.SourceHeight = sh;
                    item.LevelIndex = level;
                    item.OutFormat = fmt;
                    
                    // For example, level 3 with Webp gives out_L3_Webp plus the engine's extension
                    // for that format.
                    string outPath = Path.Combine(outDir, "out_L" + level + "_" + fmt + BelmenoEngine.belmeno_OutputExtension(fmt));
                    item.OutputPath = outPath;

                    BelmenoSettings settings = new BelmenoSettings();
                    settings.BackgroundColor = Color.White;
                    settings.OutputMode = BelmenoOutputMode.OriginalSuffix;

                    BelmenoProcessResult result = BelmenoEngine.belmeno_Process(item, settings);
                    if (result.Ok)
                    {
                        Console.WriteLine("OK " + fmt + " L" + level + " -> " + result.OutputBytes + " bytes, " + result.OutputSize.Width + "x" + result.OutputSize.Height);
                    }
                    else
                    {
                        // A failed run is only reported, and the loops go on to the next pairing.
                        Console.WriteLine("FAIL " + fmt + " L" + level + ": " + result.Error);
                    }
                }
            }
        }

        private static string belmeno_VersionText()
        {
            AssemblyInformationalVersionAttribute attr = typeof(BelmenoSelfTest).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            // Falls back to a fixed version text when the assembly carries no informational
            // version attribute.
            return attr != null ? attr.InformationalVersion : "0.1.01";
        }
    }
}
