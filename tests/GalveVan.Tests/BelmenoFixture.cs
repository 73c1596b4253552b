using System;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using ImageMagick;
using Xunit;

namespace GalveVan
{
    /// <summary>
    /// Runs Program's bootstrap once, before any test touches Magick.NET or a form, points the
    /// application-data folder (and so settings.ini) at a temp folder, and owns the one thread
    /// that every form of the tests lives on.
    /// </summary>
    public sealed class BelmenoFixture : IDisposable
    {
        private readonly BlockingCollection<Action> belmeno_queue = new BlockingCollection<Action>();
        public readonly string Root = Path.Combine(Path.GetTempPath(), "galvevan_tests_" + Guid.NewGuid().ToString("N"));

        public BelmenoFixture()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "appdata"));
            typeof(Program).GetMethod("belmeno_Bootstrap", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            Thread belmeno_thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action belmeno_action in belmeno_queue.GetConsumingEnumerable()) belmeno_action();
            });
            belmeno_thread.SetApartmentState(ApartmentState.STA);
            belmeno_thread.IsBackground = true;
            belmeno_thread.Start();
        }

        /// <summary>
        /// Runs action on the UI thread and rethrows what it threw.
        /// </summary>
        public void Run(Action action)
        {
            ExceptionDispatchInfo belmeno_error = null;
            using (ManualResetEventSlim belmeno_done = new ManualResetEventSlim())
            {
                belmeno_queue.Add(() =>
                {
                    try { action(); }
                    catch (TargetInvocationException e) { belmeno_error = ExceptionDispatchInfo.Capture(e.InnerException); }
                    catch (Exception e) { belmeno_error = ExceptionDispatchInfo.Capture(e); }
                    belmeno_done.Set();
                });
                belmeno_done.Wait();
            }
            if (belmeno_error != null) belmeno_error.Throw();
        }

        /// <summary>
        /// A new empty folder under the fixture's root.
        /// </summary>
        public string NewDir()
        {
            return Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
        }

        public static string MakeImage(string path, int width, int height)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (MagickImage belmeno_image = new MagickImage("gradient:red-blue", (uint)width, (uint)height))
            {
                belmeno_image.Write(path);
            }
            return path;
        }

        public void Dispose()
        {
            belmeno_queue.CompleteAdding();
            try { Directory.Delete(Root, true); } catch { }
        }
    }

    [CollectionDefinition("GalveVan")]
    public sealed class BelmenoCollection : ICollectionFixture<BelmenoFixture>
    {
    }
}
