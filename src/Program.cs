using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace GalveVan
{
    internal static class Program
    {
        private const string belmeno_ResPrefix = "GalveVan.Res.";
        private const string belmeno_EnvKey = "BELMENO_EASYIMG_NATIVE_DIR";

        [DllImport("libdl.so.2", EntryPoint = "dlopen")]
        private static extern IntPtr belmeno_DlOpen(string path, int mode);

        [STAThread]
        private static void Main(string[] args)
        {
            // Registered before the self-test or the form can load any Magick.NET type, so the
            // resolve handler is already in place when those assemblies are first needed.
            belmeno_Bootstrap();
            if (args != null && args.Length > 0 && args[0] == "--selftest")
            {
                BelmenoSelfTest.belmeno_Run(args);
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        private static void belmeno_Bootstrap()
        {
            // Serves only the two Magick.NET assemblies, from embedded resources named
            // "GalveVan.Res.<name>.dll", each loaded once and handed out again when asked for
            // anew. Any other name, or a missing resource, returns null and normal resolution
            // continues.
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
            {
                string belmeno_name = new AssemblyName(args.Name).Name;
                if (belmeno_name != "Magick.NET-Q8-AnyCPU" && belmeno_name != "Magick.NET.Core")
                {
                    return null;
                }
                foreach (Assembly belmeno_loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (belmeno_loaded.GetName().Name == belmeno_name)
                    {
                        return belmeno_loaded;
                    }
                }
                string belmeno_key = belmeno_ResPrefix + belmeno_name + ".dll";
                using (Stream belmeno_stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(belmeno_key))
                {
                    if (belmeno_stream == null)
                    {
                        return null;
                    }
                    byte[] belmeno_buf = new byte[belmeno_stream.Length];
                    belmeno_stream.Read(belmeno_buf, 0, belmeno_buf.Length);
                    return Assembly.Load(belmeno_buf);
                }
            };
            // Under Mono, libgdiplus and Magick.Native both carry glib, cairo and fontconfig. The
            // native library is opened first with RTLD_LAZY | RTLD_DEEPBIND, so it binds to its own
            // copies and the window's later load cannot clash with it.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                string belmeno_native = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
                    ? "libMagick.Native-Q8-arm64.dll.so" : "libMagick.Native-Q8-x64.dll.so";
                belmeno_DlOpen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, belmeno_native), 1 | 8);
            }
            string belmeno_dir = Path.Combine(Path.GetTempPath(), "galvevan_" + belmeno_Version());
            Directory.CreateDirectory(belmeno_dir);
            Environment.SetEnvironmentVariable(belmeno_EnvKey, belmeno_dir);
        }

        private static string belmeno_Version()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
    }
}
