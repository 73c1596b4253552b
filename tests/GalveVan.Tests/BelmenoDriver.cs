using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GalveVan
{
    /// <summary>
    /// A shown MainForm, driven through its own handlers: mouse events on the list at the
    /// columns' positions, Click on buttons, DragDrop and key events on the form. Use it on the
    /// fixture's UI thread only.
    /// </summary>
    internal sealed class BelmenoDriver : IDisposable
    {
        private const BindingFlags belmeno_All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        public readonly MainForm Form;
        public readonly Control List;

        /// <summary>
        /// settingsIni replaces settings.ini before the form reads it; null deletes it, and
        /// keep leaves it as the last form wrote it.
        /// </summary>
        public BelmenoDriver(string settingsIni, bool keep = false)
        {
            string belmeno_path = ConfigPath;
            Directory.CreateDirectory(Path.GetDirectoryName(belmeno_path));
            if (!keep)
            {
                if (settingsIni == null) File.Delete(belmeno_path); else File.WriteAllText(belmeno_path, settingsIni);
            }
            Form = new MainForm();
            Form.Show();
            List = Get<Control>(Form, "belmeno_list");
            Pump(() => List.Width > 0);
        }

        public static string ConfigPath
        {
            get { return (string)typeof(MainForm).GetField("belmeno_ConfigPath", belmeno_All).GetValue(null); }
        }

        public List<BelmenoImageItem> Items
        {
            get { return Form.belmeno_items; }
        }

        public string Toast
        {
            get { return (string)Get<Control>(Form, "belmeno_toast").Tag; }
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, belmeno_All).GetValue(target);
        }

        /// <summary>
        /// Calls a method by name, a protected On… handler or a private one; target is an
        /// instance, or a Type for a static method.
        /// </summary>
        public static object Call(object target, string method, params object[] args)
        {
            Type belmeno_type = target as Type ?? target.GetType();
            MethodInfo belmeno_m = belmeno_type.GetMethods(belmeno_All).First(m => m.Name == method && m.GetParameters().Length == args.Length);
            return belmeno_m.Invoke(target is Type ? null : target, args);
        }

        public static void Pump(Func<bool> until)
        {
            Stopwatch belmeno_watch = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(belmeno_watch.ElapsedMilliseconds < 30000, "timed out");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Drop(params string[] paths)
        {
            DataObject belmeno_data = new DataObject(DataFormats.FileDrop, paths);
            Call(Form, "OnDragDrop", new DragEventArgs(belmeno_data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        }

        public void Key(Keys keys)
        {
            Call(Form, "OnKeyDown", new KeyEventArgs(keys));
        }

        public static void Mouse(Control control, int x, int y)
        {
            Call(control, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
            Call(control, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        /// <summary>
        /// A click dx pixels into column col of row, at the row's middle; row -1 is the header.
        /// </summary>
        public void ClickCell(int row, int col, int dx)
        {
            Mouse(List, Get<int[]>(List, "belmeno_colX")[col] + dx, row < 0 ? 22 : 44 + row * 78 + 39);
        }

        /// <summary>
        /// 0 the eye, 1 the trash, 2 the folder icon.
        /// </summary>
        public void ClickAct(int row, int act)
        {
            ClickCell(row, 8, act * 34 + 19);
        }

        public T Find<T>(string text = null) where T : Control
        {
            return belmeno_Walk(Form).OfType<T>().First(c => text == null || c.Text == text);
        }

        private static IEnumerable<Control> belmeno_Walk(Control root)
        {
            foreach (Control belmeno_c in root.Controls)
            {
                yield return belmeno_c;
                foreach (Control belmeno_inner in belmeno_Walk(belmeno_c)) yield return belmeno_inner;
            }
        }

        public void Click(string text)
        {
            Call(Find<Control>(text), "OnClick", EventArgs.Empty);
        }

        /// <summary>
        /// Clicks 开始处理, runs during while busy, and waits until the run is over. When a
        /// dialog opens, its texts are returned and the button named answer closes it.
        /// </summary>
        public string Process(string answer = "确定", Action during = null)
        {
            string belmeno_seen = null;
            System.Windows.Forms.Timer belmeno_timer = new System.Windows.Forms.Timer { Interval = 50 };
            belmeno_timer.Tick += (s, e) =>
            {
                Form belmeno_dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form && f.Visible);
                if (belmeno_dialog == null) return;
                belmeno_timer.Stop();
                belmeno_seen = string.Join("\n", belmeno_Walk(belmeno_dialog).Select(c => c.Text));
                Call(belmeno_Walk(belmeno_dialog).First(c => c.Text == answer), "OnClick", EventArgs.Empty);
            };
            belmeno_timer.Start();
            Click("开始处理");
            if (during != null) during();
            Pump(() => !Get<bool>(Form, "belmeno_busy"));
            belmeno_timer.Dispose();
            return belmeno_seen;
        }

        public void Dispose()
        {
            Form.Close();
            Form.Dispose();
        }
    }
}
