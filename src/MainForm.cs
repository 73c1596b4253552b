/*
 * Runs a batch image compressor window. Files come in through a dialog, drag-drop or Ctrl+V paste,
 * are deduplicated by path and by a byte-count-plus-dimensions fingerprint, and become
 * BelmenoImageItem rows whose thumbnails are decoded on pool tasks into a lock-guarded cache.
 * BelmenoListPanel paints the rows and edits each row's level and format, BelmenoBatchBar copies
 * one level and format to the checked rows, and BelmenoBottomBar picks the output mode and starts
 * or cancels a run. A run fixes every output path first, then processes a snapshot with
 * Parallel.ForEach and marshals each status and progress update back through BeginInvoke. The
 * belmeno_busy flag blocks clear, remove, reset and batch apply, and settings persist as key=value
 * lines in an ini file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GalveVan
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Appended to the window title in the constructor.
        /// </summary>
        private const string belmeno_VersionText = "0.1.03";
        /// <summary>
        /// Resolves to a GalveVan folder under the user's roaming ApplicationData;
        /// belmeno_SaveSettings creates that folder before writing, and belmeno_LoadSettings
        /// returns defaults while the file is absent.
        /// </summary>
        private static readonly string belmeno_ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalveVan", "settings.ini");
        /// <summary>
        /// Index-aligned with belmeno_modes, so both arrays must keep the same order.
        /// </summary>
        private static readonly string[] belmeno_modeTexts = { "选择目标文件夹", "源文件夹保存", "覆盖源文件" };

        /// <summary>
        /// Row order of the table, indexed by row number in BelmenoListPanel; belmeno_AddOne
        /// appends, so new rows appear at the end. The list itself is read and changed only on the
        /// UI thread, and a run enumerates a copy.
        /// </summary>
        internal readonly List<BelmenoImageItem> belmeno_items = new List<BelmenoImageItem>();
        /// <summary>
        /// Ids of checked rows. Every removal path also removes the Id here, so the count matches
        /// checked rows still listed; it drives the batch bar's visibility, its count pill and the
        /// header checkbox.
        /// </summary>
        internal readonly HashSet<string> belmeno_checkedIds = new HashSet<string>();
        /// <summary>
        /// Source paths already listed, compared case-insensitively, so the same file added again
        /// with different letter case is skipped.
        /// </summary>
        private readonly HashSet<string> belmeno_pathSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys have the form "bytes|WxH", so two distinct files with equal byte count and pixel
        /// size count as one image and the second one is skipped.
        /// </summary>
        private readonly HashSet<string> belmeno_fpSet = new HashSet<string>(StringComparer.Ordinal); // 去重：尺寸+字节数
        /// <summary>
        /// Thumbnail per item Id. A key holding null means the decode is still pending or has
        /// failed; a missing key means none was queued or the item was removed. Background decode
        /// tasks write here, so every access takes belmeno_thumbLock.
        /// </summary>
        private readonly Dictionary<string, Bitmap> belmeno_thumbs = new Dictionary<string, Bitmap>();
        private readonly object belmeno_thumbLock = new object();
        /// <summary>
        /// Last number used for item Ids; it is increased before use, so the first Id is "i1", and
        /// it is never reset, so Ids stay distinct across clears.
        /// </summary>
        private int belmeno_seq;
        private BelmenoSettings belmeno_settings;
        /// <summary>
        /// Output path of the first item that succeeded in the current run, handed to the summary
        /// dialog; emptied when a run starts.
        /// </summary>
        private string belmeno_successPath = "";
        /// <summary>
        /// True from the start of a run until its finally block. Clear, remove, reset and batch
        /// apply check it and do nothing while it is set, and the bottom bar reads it to choose
        /// between the progress view and the start label.
        /// </summary>
        private bool belmeno_busy;
        /// <summary>
        /// Token source of the current run; null while idle, which belmeno_StartOrCancel checks
        /// before calling Cancel.
        /// </summary>
        private CancellationTokenSource belmeno_cts;
        /// <summary>
        /// Finished and total item counts of the current run, read by BelmenoBottomBar.OnPaint for
        /// the progress bar and its label.
        /// </summary>
        private int belmeno_progressDone;
        private int belmeno_progressTotal;
        /// <summary>
        /// Worker count of the current run, shown in the progress label.
        /// </summary>
        private int belmeno_workers;
        /// <summary>
        /// Set by the cancel button. After the parallel loop returns it selects the cancelled toast
        /// instead of the summary, and the bottom bar shows the cancelling label while it is set.
        /// </summary>
        private bool belmeno_cancelRequested;

        private BelmenoListPanel belmeno_list;
        private BelmenoBatchBar belmeno_batch;
        private BelmenoBottomBar belmeno_bottom;
        private BelmenoPreviewOverlay belmeno_overlay;
        private Panel belmeno_toast;
        private readonly System.Windows.Forms.Timer belmeno_toastTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// One shared tooltip; the list sets its text to the hovered row's source path, or to empty
        /// when the pointer leaves the name column.
        /// </summary>
        private readonly ToolTip belmeno_tooltip = new ToolTip();
        private ContextMenuStrip belmeno_fmtMenu;
        /// <summary>
        /// Row the format menu edits. BelmenoListPanel sets it just before showing the menu, so a
        /// menu click applies to the row last clicked in the format column.
        /// </summary>
        private BelmenoImageItem belmeno_fmtMenuTarget;
        private ContextMenuStrip belmeno_modeMenu;
        /// <summary>
        /// Array.IndexOf on this array yields the index the bottom bar uses into belmeno_modeTexts,
        /// and the mode menu is built from both arrays by the same index.
        /// </summary>
        private readonly BelmenoOutputMode[] belmeno_modes =
            { BelmenoOutputMode.CustomFolder, BelmenoOutputMode.OriginalSuffix, BelmenoOutputMode.Overwrite };

        public MainForm()
        {
            // Settings must be loaded before belmeno_BuildUi, because the BelmenoBatchBar
            // constructor reads the default level and format from them.
            belmeno_settings = belmeno_LoadSettings();
            Text = "晴川图片压缩器  " + belmeno_VersionText;
            ClientSize = new Size(1120, 660);
            MinimumSize = new Size(1000, 640);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = BelmenoUI.WindowBg;
            Font = BelmenoUI.Font9;
            // KeyPreview lets the form see Escape and Ctrl+V before the focused child, so both
            // shortcuts work while the list has focus.
            KeyPreview = true;
            // Drops anywhere on the form reach belmeno_OnDragEnter and belmeno_OnDragDrop.
            AllowDrop = true;
            // If the executable's icon cannot be extracted, the exception is ignored and the
            // default form icon stays.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            belmeno_BuildUi();
            // Writes the saved output mode's text and the start label into the bottom bar, which
            // holds no settings of its own after construction.
            belmeno_bottom.belmeno_SyncFromSettings();

            DragEnter += belmeno_OnDragEnter;
            DragDrop += belmeno_OnDragDrop;
            KeyDown += belmeno_OnKeyDown;
        }

        /// <summary>
        /// Creates every child control and adds them in an order that lets WinForms docking place
        /// the toolbar at the top, the bottom bar at the very bottom, the batch bar just above it
        /// and the list in the rest; the overlay and toast are not docked and sit in front.
        /// </summary>
        private void belmeno_BuildUi()
        {
            // ---- 浮层与 Toast（最后 BringToFront，确保压在最顶层）----
            belmeno_overlay = new BelmenoPreviewOverlay();
            // Transparent background, so only the rounded shape painted in belmeno_OnToastPaint is
            // visible; the toast's Tag carries its text.
            belmeno_toast = new Panel { Size = new Size(300, 34), BackColor = Color.Transparent, Visible = false };
            belmeno_toast.Paint += belmeno_OnToastPaint;
            // The toast hides 3000 ms after the latest belmeno_ShowToast, which restarts this
            // timer.
            belmeno_toastTimer.Interval = 3000;
            belmeno_toastTimer.Tick += (s, e) => { belmeno_toast.Visible = false; belmeno_toastTimer.Stop(); };

            // ---- 工具栏 ----
            var toolbar = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = BelmenoUI.White };
            var btnAdd = new BelmenoFlatButton { Style = BelmenoFlatButton.BelmenoStyle.Outline, Text = "＋ 添加图片", Bounds = new Rectangle(16, 10, 112, 32) };
            btnAdd.Click += (s, e) => belmeno_AddFilesDialog();
            var btnClear = new BelmenoFlatButton { Style = BelmenoFlatButton.BelmenoStyle.Outline, Text = "清空", Size = new Size(70, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnClear.Click += (s, e) => belmeno_ClearAll();
            var btnReset = new BelmenoFlatButton { Style = BelmenoFlatButton.BelmenoStyle.Outline, Text = "重置参数", Size = new Size(88, 32), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnReset.Click += (s, e) => belmeno_ResetParams();
            toolbar.Controls.Add(btnAdd);
            toolbar.Controls.Add(btnClear);
            toolbar.Controls.Add(btnReset);
            // Keeps the reset button 16 px from the right edge and the clear button 10 px to its
            // left whenever the toolbar width changes.
            toolbar.Resize += (s, e) =>
            {
                btnReset.Location = new Point(toolbar.Width - 16 - btnReset.Width, 10);
                btnClear.Location = new Point(btnReset.Left - 10 - btnClear.Width, 10);
            };
            toolbar.PerformLayout();
            // Applies the same placement once now, so the buttons start in position even before a
            // Resize event arrives.
            btnReset.Location = new Point(toolbar.Width - 16 - btnReset.Width, 10);
            btnClear.Location = new Point(btnReset.Left - 10 - btnClear.Width, 10);

            // ---- 列表 ----
            belmeno_list = new BelmenoListPanel(this) { Dock = DockStyle.Fill, BackColor = BelmenoUI.White };

            // ---- 批量设置条 / 底栏 ----
            belmeno_batch = new BelmenoBatchBar(this) { Dock = DockStyle.Bottom, Height = 58, Visible = false, BackColor = BelmenoUI.BatchBg };
            // Its 84 px height is the offset belmeno_PositionFloating uses to keep the toast above
            // this bar.
            belmeno_bottom = new BelmenoBottomBar(this) { Dock = DockStyle.Bottom, Height = 84, BackColor = BelmenoUI.White };

            // Controls added first sit in front in the z-order, so the overlay and toast cover the
            // list. Docking runs from the back forward: the toolbar, added last, docks first at
            // the top, then the bottom bar at the bottom edge, the batch bar above it, and the
            // list fills what remains.
            Controls.Add(belmeno_overlay);
            Controls.Add(belmeno_toast);
            Controls.Add(belmeno_list);
            Controls.Add(belmeno_batch);
            Controls.Add(belmeno_bottom);
            Controls.Add(toolbar);

            // ---- 格式、输出方式菜单 ----
            belmeno_fmtMenu = new ContextMenuStrip();
            // Menu texts go back through belmeno_ParseFormat to get the enum value; foreach gives
            // each lambda its own copy of f.
            foreach (string f in new[] { "PNG", "JPEG", "WEBP" })
            {
                belmeno_fmtMenu.Items.Add(f, null,
                    (s, e) =>
                    {
                        // A click with no target row set does nothing.
                        if (belmeno_fmtMenuTarget != null)
                        {
                            belmeno_fmtMenuTarget.OutFormat = belmeno_ParseFormat(f);
                            // Re-estimates so the size, volume and drop columns reflect the new
                            // format at the next paint.
                            belmeno_fmtMenuTarget.belmeno_RefreshEstimate();
                            belmeno_list.Invalidate();
                        }
                    });
            }
            belmeno_modeMenu = new ContextMenuStrip();
            for (int i = 0; i < belmeno_modes.Length; i++)
            {
                // Copied into a loop-local so each handler keeps its own mode; a lambda capturing
                // i would see the final value 3 and index past both arrays.
                BelmenoOutputMode mode = belmeno_modes[i];
                belmeno_modeMenu.Items.Add(belmeno_modeTexts[i], null, (s, e) => belmeno_SetOutputMode(mode));
            }

            // Runs once now so the overlay and toast have positions before the first resize after
            // building.
            belmeno_PositionFloating();
            // The toast is brought in front of the overlay so messages stay visible while a
            // preview is open.
            belmeno_toast.BringToFront();
        }

        /// <summary>
        /// Also runs while the constructor sets ClientSize, before belmeno_BuildUi has created
        /// anything, which is why belmeno_PositionFloating checks both controls for null.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            belmeno_PositionFloating();
        }

        private void belmeno_PositionFloating()
        {
            // A minimised window reports a zero client size; positions are then left as they were.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                return;
            }
            if (belmeno_toast != null)
            {
                // Centred horizontally, with its top 84 + 42 px above the bottom: the bar is 84 px
                // and the toast 34 px tall, so its lower edge sits 8 px above the bottom bar. With
                // a 660 px client height the top is at 534.
                belmeno_toast.Location = new Point((ClientSize.Width - belmeno_toast.Width) / 2, ClientSize.Height - 84 - 42);
            }
            if (belmeno_overlay != null)
            {
                // The overlay spans the whole client area; its own Visible state decides whether
                // it covers the window.
                belmeno_overlay.Bounds = new Rectangle(Point.Empty, ClientSize);
            }
        }

        /// <summary>
        /// Selected files pass through belmeno_AddPaths, which still filters by belmeno_IsImageFile
        /// when the all-files filter is chosen; cancelling adds nothing.
        /// </summary>
        private void belmeno_AddFilesDialog()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Multiselect = true;
                dialog.Title = "选择图片文件";
                dialog.Filter = "图片文件|*.jpg;*.jpeg;*.png;*.webp;*.bmp;*.gif;*.tif;*.tiff;*.heic;*.heif|所有文件|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    belmeno_AddPaths(dialog.FileNames);
                }
            }
        }

        private void belmeno_OnDragEnter(object sender, DragEventArgs e)
        {
            // Copy is offered only for file-system drops; any other data shows the no-drop cursor.
            e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void belmeno_OnDragDrop(object sender, DragEventArgs e)
        {
            // The as-cast gives null when the data is not a string array, and then nothing is
            // added.
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null)
            {
                belmeno_AddPaths(paths);
            }
        }

        /// <summary>
        /// Escape is tested first and returns, so it acts only when the overlay is open; otherwise
        /// it falls through and does nothing.
        /// </summary>
        private void belmeno_OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape && belmeno_overlay.Visible)
            {
                belmeno_overlay.CloseOverlay();
                e.Handled = true;
                return;
            }
            // Ctrl+V pastes whether or not the overlay is open.
            if (e.KeyCode == Keys.V && e.Control)
            {
                belmeno_PasteFromClipboard();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Saves the clipboard image as a PNG in a temp subfolder and adds that file like any other
        /// path, so it passes the same probe and duplicate checks; a pasted image whose saved file
        /// matches an existing item's byte count and size is skipped.
        /// </summary>
        private void belmeno_PasteFromClipboard()
        {
            if (!Clipboard.ContainsImage())
            {
                return;
            }
            Image clip = null;
            try
            {
                clip = Clipboard.GetImage();
                if (clip == null)
                {
                    return;
                }
                string dir = Path.Combine(Path.GetTempPath(), "galvevan_paste");
                Directory.CreateDirectory(dir);
                // A millisecond timestamp keeps names distinct between pastes; the saved files
                // stay in the temp folder after they are added.
                string file = Path.Combine(dir, "clipboard_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".png");
                clip.Save(file, System.Drawing.Imaging.ImageFormat.Png);
                belmeno_AddPaths(new[] { file });
            }
            catch
            {
            }
            finally
            {
                // The clipboard image is disposed on every exit, whether saving worked or threw.
                if (clip != null) clip.Dispose();
            }
        }

        private void belmeno_AddPaths(string[] paths)
        {
            // Null or empty input returns before anything is repainted.
            if (paths == null || paths.Length == 0)
            {
                return;
            }
            // succ counts rows added; dup counts every false from belmeno_AddOne, which includes
            // files whose probe failed as well as duplicates.
            int succ = 0;
            int dup = 0;
            foreach (string path in paths)
            {
                try
                {
                    // A folder is expanded to its image files, recursively when IncludeSubfolders
                    // is set, and each file keeps its path relative to the dropped folder.
                    if (Directory.Exists(path))
                    {
                        SearchOption so = belmeno_settings.IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
                        // Trailing separators are trimmed so "D:\pics\" and "D:\pics" give the
                        // same prefix length for the relative path in belmeno_AddOne.
                        string baseDir = path.TrimEnd(Path.DirectorySeparatorChar);
                        // Enumeration is lazy, so an exception partway through ends this folder in
                        // the catch below while the rows already added stay listed.
                        IEnumerable<string> files = Directory.EnumerateFiles(path, "*.*", so).Where(BelmenoEngine.belmeno_IsImageFile);
                        foreach (string file in files)
                        {
                            if (belmeno_AddOne(file, baseDir)) succ++; else dup++;
                        }
                    }
                    else if (File.Exists(path) && BelmenoEngine.belmeno_IsImageFile(path))
                    {
                        // A single file gets no base folder, so it never has a relative path.
                        if (belmeno_AddOne(path, null)) succ++; else dup++;
                    }
                }
                catch
                {
                }
            }
            // The toast appears only when at least one image was tried; dropping only non-image
            // files shows nothing.
            if (succ + dup > 0)
            {
                belmeno_ShowToast("新增 " + succ + " 张，跳过重复 " + dup + " 张");
            }
            // Repaints and refreshes the batch bar even when nothing was added; new rows are
            // unchecked, so the batch bar's visibility does not change here.
            belmeno_list.Invalidate();
            belmeno_RefreshBatch();
        }

        /// <summary>
        /// Registers one file: claim the path, probe its pixel size, claim the fingerprint, then
        /// build a row with the default level and format and queue its thumbnail. Each failure
        /// releases the path claim, so a false result leaves no trace in either set.
        /// </summary>
        private bool belmeno_AddOne(string path, string baseDir)
        {
            // HashSet.Add returns false for a path already present, ignoring case; the claim is
            // taken here and released on any later failure.
            if (!belmeno_pathSet.Add(path))
            {
                return false;
            }
            int w;
            int h;
            // A file whose dimensions cannot be read is rejected and its path released so a later
            // attempt can try again.
            if (!BelmenoEngine.belmeno_TryProbe(path, out w, out h))
            {
                belmeno_pathSet.Remove(path);
                return false;
            }
            // Fingerprint of the file: a 1920×1080 file of 248731 bytes gives "248731|1920x1080".
            // It must keep the same form as in belmeno_RemoveItem.
            string fp = new FileInfo(path).Length + "|" + w + "x" + h;
            // Rejects the same image reached under a different path; undoing the path claim keeps
            // belmeno_pathSet to paths of listed items.
            if (!belmeno_fpSet.Add(fp))
            {
                belmeno_pathSet.Remove(path);
                return false;
            }
            // Ids run "i1", "i2" and so on and are not reused after removal; belmeno_checkedIds
            // and belmeno_thumbs are keyed by them.
            var item = new BelmenoImageItem
            {
                Id = "i" + (++belmeno_seq),
                SourcePath = path,
                FileName = Path.GetFileName(path),
                SourceBytes = new FileInfo(path).Length,
                SourceWidth = w,
                SourceHeight = h,
                LevelIndex = belmeno_settings.DefaultLevel,
                OutFormat = belmeno_settings.DefaultFormat
            };
            // Only folder drops pass a base directory; for single files RelativePath stays unset.
            if (!string.IsNullOrEmpty(baseDir))
            {
                try
                {
                    // With baseDir "D:\pics" and file "D:\pics\trip\a.jpg", the directory
                    // "D:\pics\trip" loses its first 7 characters to "\trip" and is trimmed to
                    // "trip"; a file directly in "D:\pics" gives "". belmeno_ResolveOutputPath
                    // uses it when KeepStructure is on.
                    item.RelativePath = Path.GetDirectoryName(path).Substring(baseDir.Length).TrimStart(Path.DirectorySeparatorChar);
                }
                catch
                {
                    // On any failure the item has no subfolder and its output goes straight into
                    // the custom folder.
                    item.RelativePath = "";
                }
            }
            // The estimate is computed before the row is listed, because the size, volume and drop
            // columns read it when painting.
            item.belmeno_RefreshEstimate();
            belmeno_items.Add(item);
            // Decoding starts after the row is listed; until it ends the row paints only the
            // thumbnail background.
            belmeno_QueueThumbnail(item);
            return true;
        }

        /// <summary>
        /// Decodes a 104 px square thumbnail on a thread-pool task and stores it under the item's
        /// Id.
        /// </summary>
        private void belmeno_QueueThumbnail(BelmenoImageItem item)
        {
            // A null entry is claimed before the decode task starts, so this skips items whose
            // thumbnail is loading, done or recorded as failed.
            lock (belmeno_thumbLock)
            {
                if (belmeno_thumbs.ContainsKey(item.Id))
                {
                    return;
                }
                belmeno_thumbs[item.Id] = null;
            }
            // Id and path are copied to locals, so the task does not read the item object from the
            // pool thread.
            string id = item.Id;
            string src = item.SourcePath;
            Task.Run(() =>
            {
                Bitmap bmp = null;
                try
                {
                    // FileShare.ReadWrite lets the file open even while another process holds it
                    // for writing; the stream stays open while the image is drawn because an image
                    // from Image.FromStream needs its stream.
                    using (var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (Image img = Image.FromStream(fs))
                    {
                        const int ts = 104;
                        bmp = new Bitmap(ts, ts);
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                            // Centre crop: s is the larger of the two scale factors, so the square
                            // of side ts/s fits inside the image. For 400×200, s = max(0.26, 0.52)
                            // = 0.52 and ts/s = 200, giving dw = dh = 200, dx = 100, dy = 0: the
                            // middle 200×200 square is scaled down to 104×104.
                            float s = Math.Max((float)ts / img.Width, (float)ts / img.Height);
                            // The Min with the image size covers images smaller than the
                            // thumbnail: 50×80 gives s = 2.08, ts/s = 50, a 50×50 crop at dy = 15,
                            // enlarged to fill the square. The Max with 1 keeps the rectangle from
                            // collapsing to zero.
                            int dw = (int)Math.Max(1, Math.Min(img.Width, ts / s));
                            int dh = (int)Math.Max(1, Math.Min(img.Height, ts / s));
                            int dx = (img.Width - dw) / 2;
                            int dy = (img.Height - dh) / 2;
                            g.DrawImage(img, new Rectangle(0, 0, ts, ts), new Rectangle(dx, dy, dw, dh), GraphicsUnit.Pixel);
                        }
                    }
                }
                catch
                {
                    // Any decode error is stored as null by the lock block below.
                    bmp = null;
                }
                lock (belmeno_thumbLock)
                {
                    // A null entry records a failed decode. The row then paints only the thumbnail
                    // background, and belmeno_QueueThumbnail does not start another job for this
                    // Id. An entry that is gone was removed or cleared meanwhile, so the bitmap is
                    // dropped.
                    if (belmeno_thumbs.ContainsKey(id)) belmeno_thumbs[id] = bmp; else if (bmp != null) bmp.Dispose();
                }
                try
                {
                    // BeginInvoke throws once the form's handle is gone, as after closing; the
                    // repaint is then skipped.
                    BeginInvoke((Action)(() => belmeno_list.Invalidate()));
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Undoes every registration made by belmeno_AddOne so the same file can be added again,
        /// and disposes the cached thumbnail. The list calls it only while no run is busy.
        /// </summary>
        private void belmeno_RemoveItem(BelmenoImageItem item)
        {
            belmeno_items.Remove(item);
            belmeno_checkedIds.Remove(item.Id);
            belmeno_pathSet.Remove(item.SourcePath);
            // This key must be built exactly as in belmeno_AddOne ("bytes|WxH"). Any difference
            // leaves the entry behind and blocks re-adding the same image after removal.
            belmeno_fpSet.Remove(item.SourceBytes + "|" + item.SourceWidth + "x" + item.SourceHeight);
            lock (belmeno_thumbLock)
            {
                Bitmap bmp;
                // A pending decode leaves a null value here; removing the key makes the decode
                // task dispose its bitmap when it finishes.
                if (belmeno_thumbs.TryGetValue(item.Id, out bmp))
                {
                    if (bmp != null)
                    {
                        bmp.Dispose();
                    }
                    belmeno_thumbs.Remove(item.Id);
                }
            }
            belmeno_list.Invalidate();
            belmeno_RefreshBatch();
        }

        /// <summary>
        /// Does nothing while a run is busy. Empties the same four collections belmeno_RemoveItem
        /// touches, so any file can be added again afterwards, while belmeno_seq keeps counting.
        /// </summary>
        private void belmeno_ClearAll()
        {
            if (belmeno_busy)
            {
                return;
            }
            belmeno_items.Clear();
            belmeno_checkedIds.Clear();
            belmeno_pathSet.Clear();
            belmeno_fpSet.Clear();
            // Decode tasks still running find their key gone and dispose their bitmap instead of
            // storing it.
            lock (belmeno_thumbLock)
            {
                foreach (KeyValuePair<string, Bitmap> kv in belmeno_thumbs)
                {
                    if (kv.Value != null)
                    {
                        kv.Value.Dispose();
                    }
                }
                belmeno_thumbs.Clear();
            }
            belmeno_list.Invalidate();
            belmeno_RefreshBatch();
        }

        /// <summary>
        /// Returns every row to the saved default level and format and moves the batch bar's
        /// controls to the same defaults; ignored while busy.
        /// </summary>
        private void belmeno_ResetParams()
        {
            if (belmeno_busy)
            {
                return;
            }
            foreach (BelmenoImageItem item in belmeno_items)
            {
                item.LevelIndex = belmeno_settings.DefaultLevel;
                item.OutFormat = belmeno_settings.DefaultFormat;
                item.belmeno_RefreshEstimate();
            }
            belmeno_batch.belmeno_SyncFromSettings();
            belmeno_list.Invalidate();
            belmeno_ShowToast("参数已重置");
        }

        internal void belmeno_ToggleChecked(BelmenoImageItem item)
        {
            // HashSet.Add returns false when the Id is already checked, and the Id is then
            // removed, which gives a toggle.
            if (!belmeno_checkedIds.Add(item.Id))
            {
                belmeno_checkedIds.Remove(item.Id);
            }
            belmeno_list.Invalidate();
            belmeno_RefreshBatch();
        }

        /// <summary>
        /// With every row checked, unchecks all; otherwise checks all. An empty list takes the
        /// second branch and ends with nothing checked.
        /// </summary>
        internal void belmeno_ToggleAll()
        {
            if (belmeno_checkedIds.Count == belmeno_items.Count && belmeno_items.Count > 0)
            {
                belmeno_checkedIds.Clear();
            }
            else
            {
                belmeno_checkedIds.Clear();
                foreach (BelmenoImageItem item in belmeno_items)
                {
                    belmeno_checkedIds.Add(item.Id);
                }
            }
            belmeno_list.Invalidate();
            belmeno_RefreshBatch();
        }

        private void belmeno_RefreshBatch()
        {
            // Showing or hiding the docked batch bar relays out the form, shrinking or growing the
            // list; the repaint refreshes the count pill.
            belmeno_batch.Visible = belmeno_checkedIds.Count > 0;
            belmeno_batch.belmeno_RefreshCount();
        }

        /// <summary>
        /// Writes the batch bar's level and format into every checked row and re-estimates each;
        /// ignored while busy or with nothing checked.
        /// </summary>
        private void belmeno_ApplyBatch()
        {
            if (belmeno_busy || belmeno_checkedIds.Count == 0)
            {
                return;
            }
            int level = belmeno_batch.belmeno_Level;
            BelmenoOutFormat fmt = belmeno_batch.belmeno_Format;
            int count = 0;
            foreach (BelmenoImageItem item in belmeno_items)
            {
                if (belmeno_checkedIds.Contains(item.Id))
                {
                    item.LevelIndex = level;
                    item.OutFormat = fmt;
                    item.belmeno_RefreshEstimate();
                    count++;
                }
            }
            // Applying also makes the chosen level and format the defaults for new items and for
            // belmeno_ResetParams.
            belmeno_settings.DefaultLevel = level;
            belmeno_settings.DefaultFormat = fmt;
            belmeno_SaveSettings(belmeno_settings);
            belmeno_list.Invalidate();
            belmeno_ShowToast("已应用到 " + count + " 张");
        }

        /// <summary>
        /// Saves the mode immediately; a run already in progress keeps the output paths it resolved
        /// when it started.
        /// </summary>
        internal void belmeno_SetOutputMode(BelmenoOutputMode mode)
        {
            belmeno_settings.OutputMode = mode;
            belmeno_SaveSettings(belmeno_settings);
            belmeno_bottom.belmeno_SyncFromSettings();
        }

        /// <summary>
        /// The dialog opens at the saved folder only if that folder still exists. Choosing a folder
        /// also switches the mode to CustomFolder; cancelling changes nothing.
        /// </summary>
        internal void belmeno_ChooseFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "选择输出文件夹";
                if (!string.IsNullOrEmpty(belmeno_settings.CustomFolder) && Directory.Exists(belmeno_settings.CustomFolder))
                {
                    dialog.SelectedPath = belmeno_settings.CustomFolder;
                }
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    belmeno_settings.CustomFolder = dialog.SelectedPath;
                    belmeno_settings.OutputMode = BelmenoOutputMode.CustomFolder;
                    belmeno_SaveSettings(belmeno_settings);
                    belmeno_bottom.belmeno_SyncFromSettings();
                }
            }
        }

        /// <summary>
        /// Opens the overlay with the source scaled to fit and, when the item is done and its
        /// output file still decodes, the output image with its actual figures. Otherwise the after
        /// image is null and the estimated size, dimensions and saving are shown, the size prefixed
        /// with 约.
        /// </summary>
        internal void belmeno_ShowPreview(BelmenoImageItem item)
        {
            Bitmap before = belmeno_PrepareBitmap(item.SourcePath);
            Bitmap after = null;
            bool isEstimate = true;
            string newSize = "约" + belmeno_FormatBytes(item.EstimatedBytes);
            string newDim = item.EstimatedSize.Width + "×" + item.EstimatedSize.Height + "px";
            double savedPct = item.EstimatedSavedPercent;
            if (item.Status == BelmenoItemStatus.Done && !string.IsNullOrEmpty(item.OutputPath) && File.Exists(item.OutputPath))
            {
                after = belmeno_PrepareBitmap(item.OutputPath);
                if (after != null)
                {
                    isEstimate = false;
                    newSize = belmeno_FormatBytes(item.OutputBytes);
                    newDim = item.OutputSize.Width + "×" + item.OutputSize.Height + "px";
                    // Actual saving: 2,000,000 source bytes and 500,000 output bytes give (1 −
                    // 0.25) × 100 = 75; a zero source size gives 0.
                    savedPct = item.SourceBytes > 0 ? (1.0 - (double)item.OutputBytes / item.SourceBytes) * 100.0 : 0;
                }
            }
            // A negative saving, such as an output larger than its source, is shown as ↓0%.
            belmeno_overlay.Open(before, after, isEstimate,
                belmeno_FormatBytes(item.SourceBytes),
                item.SourceWidth + "×" + item.SourceHeight + "px",
                newSize, newDim,
                "↓" + Math.Max(0, (int)Math.Round(savedPct)) + "%");
        }

        /// <summary>
        /// Returns null on any open or decode failure, which belmeno_ShowPreview treats as having
        /// no output image.
        /// </summary>
        private static Bitmap belmeno_PrepareBitmap(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image img = Image.FromStream(fs))
                {
                    // Scaled to fit 460×460 while the decoded image and its stream are still open.
                    return BelmenoUI.ScaleToFit(img, 460, 460);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One button serves both roles: while busy it requests cancellation, otherwise it starts a
        /// run.
        /// </summary>
        internal void belmeno_StartOrCancel()
        {
            if (belmeno_busy)
            {
                // The flag is set before Cancel so the bottom bar's repaint already shows the
                // cancelling label and the code after the loop sees the request.
                belmeno_cancelRequested = true;
                if (belmeno_cts != null)
                {
                    belmeno_cts.Cancel();
                }
                // Items already inside belmeno_Process are not interrupted; only items not yet
                // started are skipped.
                belmeno_bottom.Invalidate();
                return;
            }
            belmeno_StartProcessing();
        }

        /// <summary>
        /// Runs from a button click; once the busy flag is set, the finally block below restores
        /// the idle state whatever the outcome.
        /// </summary>
        private async void belmeno_StartProcessing()
        {
            if (belmeno_busy || belmeno_items.Count == 0)
            {
                // A start while already busy does nothing; an empty list shows a hint.
                if (belmeno_items.Count == 0) belmeno_ShowToast("请先添加图片");
                return;
            }
            BelmenoOutputMode mode = belmeno_settings.OutputMode;
            // CustomFolder mode needs a folder chosen first; a blank or whitespace value counts as
            // none.
            if (mode == BelmenoOutputMode.CustomFolder && string.IsNullOrWhiteSpace(belmeno_settings.CustomFolder))
            {
                belmeno_ShowToast("请先选择输出文件夹");
                return;
            }
            // Overwrite asks for confirmation with the item count; declining leaves every row
            // untouched.
            if (mode == BelmenoOutputMode.Overwrite && !BelmenoAlertDialog.ShowConfirm(this, belmeno_items.Count))
            {
                return;
            }
            belmeno_SaveSettings(belmeno_settings);
            // Every row, including ones done or failed in an earlier run, is reset and given a
            // fresh output path from the mode captured above.
            foreach (BelmenoImageItem item in belmeno_items)
            {
                item.Status = BelmenoItemStatus.Waiting;
                item.Error = "";
                item.OutputPath = belmeno_ResolveOutputPath(item, mode);
            }
            // The final success and failure counts are taken from this same snapshot.
            List<BelmenoImageItem> belmeno_run = belmeno_items.ToList();
            belmeno_busy = true;
            belmeno_cancelRequested = false;
            belmeno_successPath = "";
            belmeno_progressDone = 0;
            // Equals the snapshot's count, since nothing can change the list between the two
            // lines.
            belmeno_progressTotal = belmeno_items.Count;
            belmeno_cts = new CancellationTokenSource();
            belmeno_list.Invalidate();
            belmeno_bottom.belmeno_SyncFromSettings();

            int cores = Environment.ProcessorCount;
            // More than 4 cores keeps one free: 8 cores give 7 workers, 4 cores give 4. The count
            // is then capped by the item count, so 3 items on 8 cores use 3, and it is at least 1.
            int workers = cores > 4 ? cores - 1 : cores;
            workers = Math.Max(1, Math.Min(workers, belmeno_items.Count));
            belmeno_workers = workers;

            try
            {
                // The loop runs on a pool thread so the UI thread stays free to run the
                // BeginInvoke callbacks; passing the token cancels the task if cancellation comes
                // before it starts.
                await Task.Run(() =>
                {
                    int index = 0;
                    // index counts finished items for this run and is only increased inside
                    // UI-thread callbacks.
                    object progressLock = new object();
                    // This enumerates the items as they were at the start, so rows added while
                    // busy wait for the next run. Clear, remove, reset and batch apply still
                    // refuse to run while belmeno_busy is set.
                    Parallel.ForEach(belmeno_run,
                        new ParallelOptions { MaxDegreeOfParallelism = workers, CancellationToken = belmeno_cts.Token },
                        belmeno_item =>
                        {
                            // Items reached after cancellation return without processing; the
                            // ParallelOptions token also stops new items starting and makes
                            // ForEach throw OperationCanceledException.
                            if (belmeno_cts.Token.IsCancellationRequested)
                            {
                                return;
                            }
                            try
                            {
                                // Item status is written only on the UI thread, which also paints
                                // it; if BeginInvoke throws because the form is gone, the update
                                // is dropped.
                                BeginInvoke((Action)(() =>
                                {
                                    belmeno_item.Status = BelmenoItemStatus.Processing;
                                    belmeno_list.Invalidate();
                                }));
                            }
                            catch
                            {
                            }
                            // Runs on the worker thread with the shared settings object; its
                            // result is applied to the item only inside the callback below.
                            BelmenoProcessResult result = BelmenoEngine.belmeno_Process(belmeno_item, belmeno_settings);
                            try
                            {
                                BeginInvoke((Action)(() =>
                                {
                                    // Success records the actual output path, byte count and size;
                                    // the first success to arrive becomes belmeno_successPath.
                                    if (result.Ok)
                                    {
                                        belmeno_item.Status = BelmenoItemStatus.Done;
                                        belmeno_item.OutputPath = result.OutputPath;
                                        belmeno_item.OutputBytes = result.OutputBytes;
                                        belmeno_item.OutputSize = result.OutputSize;
                                        belmeno_item.IsFirstFrame = result.FirstFrame;
                                        if (string.IsNullOrEmpty(belmeno_successPath))
                                        {
                                            belmeno_successPath = result.OutputPath;
                                        }
                                    }
                                    else
                                    {
                                        belmeno_item.Status = BelmenoItemStatus.Failed;
                                        belmeno_item.Error = result.Error;
                                    }
                                    lock (progressLock)
                                    {
                                        // progressDone counts callbacks as they reach the UI
                                        // thread, so the bar reflects completions in arrival
                                        // order, not list order.
                                        belmeno_progressDone = ++index;
                                    }
                                    belmeno_list.Invalidate();
                                    belmeno_bottom.Invalidate();
                                }));
                            }
                            catch
                            {
                            }
                        });
                }, belmeno_cts.Token);

                // A cancel request that did not surface as an exception still ends here, with the
                // cancelled toast and no summary.
                if (belmeno_cancelRequested)
                {
                    belmeno_ShowToast("已取消");
                    return;
                }
                belmeno_RefreshBatch();
                // Failures are taken from the snapshot, so rows added during the run are not
                // counted.
                List<BelmenoImageItem> failedList = belmeno_run.Where(i => i.Status == BelmenoItemStatus.Failed).ToList();
                if (failedList.Count > 0)
                {
                    // Everything in the snapshot not marked Failed counts as a success.
                    int succ = belmeno_run.Count - failedList.Count;
                    List<string> failures = failedList.Select(i => i.FileName + "：" + (i.Error ?? "未知错误")).ToList();
                    // The success path is recomputed in list order, giving the first done row as
                    // listed rather than the first to complete.
                    belmeno_successPath = belmeno_items
                        .Where(i => i.Status == BelmenoItemStatus.Done && !string.IsNullOrEmpty(i.OutputPath))
                        .Select(i => i.OutputPath).FirstOrDefault() ?? "";
                    // Each failure line reads as the file name, a full-width colon and the item's
                    // error, with a fallback text when the error is null.
                    BelmenoAlertDialog.ShowSummary(this, belmeno_successPath, succ, failures);
                }
                else
                {
                    belmeno_ShowToast("处理完成：全部成功");
                }
            }
            catch (OperationCanceledException)
            {
                // Thrown by Parallel.ForEach or Task.Run once the token is cancelled.
                belmeno_ShowToast("已取消");
            }
            catch (Exception ex)
            {
                // Any other exception is reported in the summary with the number of rows already
                // done.
                BelmenoAlertDialog.ShowSummary(this, belmeno_successPath,
                    belmeno_items.Count(i => i.Status == BelmenoItemStatus.Done),
                    new List<string> { "处理异常：" + ex.Message });
            }
            finally
            {
                // Runs on every exit from the try: clears busy, drops the token source and puts
                // the start label back through belmeno_SyncFromSettings.
                belmeno_busy = false;
                belmeno_cts = null;
                belmeno_list.Invalidate();
                belmeno_bottom.belmeno_SyncFromSettings();
            }
        }

        /// <summary>
        /// For "D:\a\photo.jpg", OriginalSuffix gives "D:\a\photo_galvevan" plus the format's
        /// extension. CustomFolder gives "&lt;folder&gt;\photo" plus extension, or
        /// "&lt;folder&gt;\&lt;relative path&gt;\photo" plus extension with KeepStructure.
        /// </summary>
        private string belmeno_ResolveOutputPath(BelmenoImageItem item, BelmenoOutputMode mode)
        {
            // The extension follows the item's chosen output format, not the source file's.
            string ext = BelmenoEngine.belmeno_OutputExtension(item.OutFormat);
            string baseName = Path.GetFileNameWithoutExtension(item.SourcePath);
            string sourceDir = Path.GetDirectoryName(item.SourcePath);
            if (mode == BelmenoOutputMode.OriginalSuffix)
            {
                return Path.Combine(sourceDir, baseName + "_galvevan" + ext);
            }
            if (mode == BelmenoOutputMode.Overwrite)
            {
                // Overwrite returns the source path unchanged, whatever the format's extension.
                return item.SourcePath;
            }
            string root = belmeno_settings.CustomFolder;
            // Without KeepStructure, or for items added as single files, outputs land directly in
            // the custom folder, so items with equal base names and formats resolve to the same
            // path.
            if (belmeno_settings.KeepStructure && !string.IsNullOrEmpty(item.RelativePath))
            {
                root = Path.Combine(root, item.RelativePath);
            }
            return Path.Combine(root, baseName + ext);
        }

        /// <summary>
        /// Replaces any toast already showing; stopping and restarting the timer gives the new text
        /// its full 3 s.
        /// </summary>
        private void belmeno_ShowToast(string text)
        {
            // Tag carries the text to belmeno_OnToastPaint.
            belmeno_toast.Tag = text;
            belmeno_toast.Visible = true;
            belmeno_toast.BringToFront();
            belmeno_toast.Invalidate();
            belmeno_toastTimer.Stop();
            belmeno_toastTimer.Start();
        }

        private void belmeno_OnToastPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // One pixel less in width and height keeps the antialiased edge inside the panel.
            var rect = new Rectangle(0, 0, belmeno_toast.Width - 1, belmeno_toast.Height - 1);
            // Alpha 200 makes the dark background slightly see-through.
            using (var back = new SolidBrush(Color.FromArgb(200, 22, 24, 32)))
            using (GraphicsPath p = BelmenoUI.RoundedRect(rect, 8))
            {
                g.FillPath(back, p);
            }
            TextRenderer.DrawText(g, (belmeno_toast.Tag ?? "") as string, BelmenoUI.Font85, belmeno_toast.ClientRectangle, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Units are 1024-based. 1023 gives "1023B", 1536 gives "2KB" because the "0" format rounds
        /// 1.5 up, and 5,242,880 gives "5.00MB"; the decimal separator follows the current culture.
        /// </summary>
        internal static string belmeno_FormatBytes(long bytes)
        {
            if (bytes < 1024) return bytes + "B";
            if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0") + "KB";
            return (bytes / 1024.0 / 1024.0).ToString("0.00") + "MB";
        }

        internal string belmeno_StatusText(BelmenoImageItem item)
        {
            // Any status other than Processing, Done or Failed, including Waiting, reads as
            // waiting; the failure text appends the item's error.
            switch (item.Status)
            {
                case BelmenoItemStatus.Processing: return "处理中…";
                case BelmenoItemStatus.Done: return "已完成";
                case BelmenoItemStatus.Failed: return "失败：" + item.Error;
                default: return "等待处理";
            }
        }

        internal Color belmeno_StatusColor(BelmenoImageItem item)
        {
            if (item.Status == BelmenoItemStatus.Done) return BelmenoUI.Green;
            if (item.Status == BelmenoItemStatus.Failed) return BelmenoUI.Red;
            // Processing and Waiting share the faint text colour.
            return BelmenoUI.TextFaint;
        }

        internal string belmeno_SizeOld(BelmenoImageItem item)
        {
            return item.SourceWidth + "×" + item.SourceHeight;
        }

        internal string belmeno_SizeNew(BelmenoImageItem item)
        {
            // Actual dimensions need a Done status and a positive output width; otherwise the
            // estimated size is shown.
            if (item.Status != BelmenoItemStatus.Done || item.OutputSize.Width <= 0)
            {
                return item.EstimatedSize.Width + "×" + item.EstimatedSize.Height;
            }
            return item.OutputSize.Width + "×" + item.OutputSize.Height;
        }

        internal string belmeno_VolOld(BelmenoImageItem item)
        {
            return belmeno_FormatBytes(item.SourceBytes);
        }

        internal string belmeno_VolNew(BelmenoImageItem item)
        {
            // The estimate, prefixed with 约, is shown until a done item has a positive output byte
            // count.
            if (item.Status == BelmenoItemStatus.Done && item.OutputBytes > 0)
            {
                return belmeno_FormatBytes(item.OutputBytes);
            }
            return "约" + belmeno_FormatBytes(item.EstimatedBytes);
        }

        internal string belmeno_DropText(BelmenoImageItem item)
        {
            if (item.Status == BelmenoItemStatus.Failed)
            {
                return "—";
            }
            double pct;
            if (item.Status == BelmenoItemStatus.Done && item.OutputBytes > 0 && item.SourceBytes > 0)
            {
                // Source 1,000,000 bytes and output 400,000 give (1 − 0.4) × 100 = 60, shown as "↓
                // 60%".
                pct = (1.0 - (double)item.OutputBytes / item.SourceBytes) * 100.0;
            }
            else
            {
                pct = item.EstimatedSavedPercent;
            }
            // The negated test also catches NaN; savings of 0.5% or less, and any growth, show
            // "—".
            if (!(pct > 0.5))
            {
                return "—";
            }
            return "↓ " + (int)Math.Round(pct) + "%";
        }

        internal bool belmeno_DropValid(BelmenoImageItem item)
        {
            // This relies on belmeno_DropText returning exactly "—" for every case it cannot show.
            // Changing that glyph changes this result.
            return item.Status != BelmenoItemStatus.Failed && belmeno_DropText(item) != "—";
        }

        internal static BelmenoOutFormat belmeno_ParseFormat(string text)
        {
            // Trimmed and upper-cased first, so "jpg" and " JPEG " both give Jpeg; null, empty or
            // any unknown text gives Webp.
            switch ((text ?? "").Trim().ToUpperInvariant())
            {
                case "PNG": return BelmenoOutFormat.Png;
                case "JPEG":
                case "JPG": return BelmenoOutFormat.Jpeg;
                default: return BelmenoOutFormat.Webp;
            }
        }

        /// <summary>
        /// Reads key=value lines over a fresh BelmenoSettings, so missing keys keep the defaults;
        /// unknown keys and lines without '=' are skipped.
        /// </summary>
        private static BelmenoSettings belmeno_LoadSettings()
        {
            var s = new BelmenoSettings();
            // The try wraps the whole loop: a value that fails to parse ends the reading there,
            // values from earlier lines stay, and later lines are not read.
            try
            {
                if (!File.Exists(belmeno_ConfigPath))
                {
                    return s;
                }
                foreach (string line in File.ReadAllLines(belmeno_ConfigPath))
                {
                    // Splitting into at most two parts keeps any '=' inside the value, as a folder
                    // path could contain.
                    string[] parts = line.Split(new[] { '=' }, 2);
                    if (parts.Length != 2) continue;
                    // Keys are matched case-sensitively after trimming.
                    string key = parts[0].Trim();
                    string val = parts[1].Trim();
                    // The integer is cast without a range check, so an unknown number yields an
                    // OutputMode not listed in belmeno_modes. The bottom bar then shows the second
                    // mode's text.
                    if (key == "OutputMode") s.OutputMode = (BelmenoOutputMode)int.Parse(val);
                    else if (key == "CustomFolder") s.CustomFolder = val;
                    else if (key == "KeepStructure") s.KeepStructure = bool.Parse(val);
                    else if (key == "IncludeSubfolders") s.IncludeSubfolders = bool.Parse(val);
                    else if (key == "BackgroundColor") s.BackgroundColor = ColorTranslator.FromHtml(val);
                    else if (key == "DefaultLevel") s.DefaultLevel = int.Parse(val);
                    else if (key == "DefaultFormat") s.DefaultFormat = (BelmenoOutFormat)int.Parse(val);
                }
            }
            catch
            {
            }
            return s;
        }

        /// <summary>
        /// Rewrites the whole file with all seven keys in the form belmeno_LoadSettings reads:
        /// enums as integers, booleans as True or False for bool.Parse, and the colour through
        /// ColorTranslator so FromHtml reads it back. Write failures are ignored and the change
        /// then lives only in memory.
        /// </summary>
        private static void belmeno_SaveSettings(BelmenoSettings settings)
        {
            try
            {
                // Creates the GalveVan folder on first save.
                Directory.CreateDirectory(Path.GetDirectoryName(belmeno_ConfigPath));
                File.WriteAllLines(belmeno_ConfigPath, new List<string>
                {
                    "OutputMode=" + (int)settings.OutputMode,
                    "CustomFolder=" + settings.CustomFolder,
                    "KeepStructure=" + settings.KeepStructure,
                    "IncludeSubfolders=" + settings.IncludeSubfolders,
                    "BackgroundColor=" + ColorTranslator.ToHtml(settings.BackgroundColor),
                    "DefaultLevel=" + settings.DefaultLevel,
                    "DefaultFormat=" + (int)settings.DefaultFormat
                });
            }
            catch
            {
            }
        }

        // ================================================================
        // 主体列表区
        // ================================================================
        private sealed class BelmenoListPanel : Control
        {
            /// <summary>
            /// Column widths by index: 0 checkbox, 1 thumbnail, 2 file name, 3 level slider, 4
            /// format, 5 size, 6 volume, 7 drop badge, 8 actions. The value at index 2 is not read;
            /// belmeno_ComputeCols gives the name column its own width.
            /// </summary>
            private static readonly int[] belmeno_FixedW = { 44, 72, 0, 150, 96, 150, 130, 90, 110 };
            /// <summary>
            /// Header texts for columns 2 to 8; columns 0 and 1 show the header checkbox and
            /// nothing.
            /// </summary>
            private static readonly string[] belmeno_Captions = { "", "", "文件名", "压缩档位", "格式", "尺寸", "体积", "降幅", "操作" };
            private const int belmeno_RowH = 78;
            private const int belmeno_HeadH = 44;
            private readonly MainForm belmeno_owner;
            /// <summary>
            /// Pixels scrolled from the top; every writer clamps it to 0..belmeno_MaxScroll.
            /// </summary>
            private int belmeno_scroll;
            private bool belmeno_headerHover;
            /// <summary>
            /// Left edge per column, rebuilt with the widths on resize and before each paint; hit
            /// testing and painting both use these arrays.
            /// </summary>
            private int[] belmeno_colX;
            private int[] belmeno_colW;
            /// <summary>
            /// True while the tooltip holds a row's path; together with belmeno_lastTipRow it
            /// limits SetToolTip calls to entering the column or changing rows.
            /// </summary>
            private bool belmeno_tipOnPath;
            private int belmeno_hoverIndex = -1;
            private int belmeno_hoverAct = -1; // 0 眼睛 1 垃圾桶 2 文件夹
            /// <summary>
            /// Row whose level slider is being dragged, or -1; set by mouse down in the level
            /// column and cleared on mouse up.
            /// </summary>
            private int belmeno_dragRow = -1;
            private int belmeno_lastTipRow = -1;

            public BelmenoListPanel(MainForm owner)
            {
                belmeno_owner = owner;
                // Owner-drawn, double-buffered and repainted on every resize.
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                Cursor = Cursors.Default;
                belmeno_ComputeCols();
            }

            private int belmeno_RowsRegion()
            {
                return Math.Max(0, Height - belmeno_HeadH);
            }

            private int belmeno_MaxScroll()
            {
                // 10 items make 780 px of rows; with 356 px of row space the scroll goes up to
                // 424, and when all rows fit it stays 0.
                return Math.Max(0, belmeno_owner.belmeno_items.Count * belmeno_RowH - belmeno_RowsRegion());
            }

            private void belmeno_ComputeCols()
            {
                int avail = Width - 8; // 8 为滚动条预留
                // The other eight widths sum to 842, so the name column gets avail − 842 clamped
                // to 200..290: a 1120 px list gives 270, a 1000 px one 200, and wider lists leave
                // unused space at the right.
                int fixedSum = belmeno_FixedW.Where((w, i) => i != 2).Sum();
                int nameW = Math.Max(200, Math.Min(290, avail - fixedSum));
                belmeno_colW = new int[9];
                for (int i = 0; i < 9; i++)
                {
                    belmeno_colW[i] = (i == 2) ? nameW : belmeno_FixedW[i];
                }
                belmeno_colX = new int[9];
                // colX[0] stays 0 and each column starts where the previous one ends: with a 270
                // px name column the level column starts at 44 + 72 + 270 = 386.
                for (int i = 1; i < 9; i++)
                {
                    belmeno_colX[i] = belmeno_colX[i - 1] + belmeno_colW[i - 1];
                }
            }

            private Rectangle belmeno_CheckRect(int x, int y, int w, int h)
            {
                // A 15 px box centred in the given cell.
                return new Rectangle(x + (w - 15) / 2, y + (h - 15) / 2, 15, 15);
            }

            private int belmeno_RowAt(int y)
            {
                if (y < belmeno_HeadH) return -1;
                // With scroll 100, y = 200 gives (200 − 44 + 100) / 78 = 3; the header and the
                // space below the last row give -1.
                int index = (y - belmeno_HeadH + belmeno_scroll) / belmeno_RowH;
                if (index < 0 || index >= belmeno_owner.belmeno_items.Count) return -1;
                return index;
            }

            private int belmeno_ActAt(int rowTopY, int mouseX, int mouseY)
            {
                // These hit boxes must match the three 30 px buttons drawn by belmeno_PaintActs,
                // 34 px apart and 24 px below the row top: 0 preview, 1 remove, 2 reveal.
                int actX = belmeno_colX[8];
                for (int i = 0; i < 3; i++)
                {
                    var b = new Rectangle(actX + i * 34 + 4, rowTopY + 24, 30, 30);
                    if (b.Contains(mouseX, mouseY)) return i;
                }
                return -1;
            }

            /// <summary>
            /// Tracks the hovered row and action button, sets the file-name tooltip, and continues
            /// a level drag.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                int row = belmeno_RowAt(e.Y);
                if (row >= 0)
                {
                    int rowTop = belmeno_HeadH + row * belmeno_RowH - belmeno_scroll;
                    int newAct = belmeno_ActAt(rowTop, e.X, e.Y);
                    // Repaints only when the hovered button or row changed.
                    if (newAct != belmeno_hoverAct || row != belmeno_hoverIndex)
                    {
                        belmeno_hoverAct = newAct;
                        Invalidate();
                    }
                }
                else
                {
                    belmeno_hoverAct = -1;
                }
                belmeno_headerHover = e.Y < belmeno_HeadH;
                // While the pointer is over the header every move repaints, because
                // belmeno_headerHover is true there.
                if (belmeno_hoverIndex != row || belmeno_headerHover)
                {
                    belmeno_hoverIndex = row;
                    Invalidate();
                }
                // 文件名悬浮提示（原生 ToolTip）
                if (row >= 0 && e.X >= belmeno_colX[2] && e.X < belmeno_colX[2] + belmeno_colW[2])
                {
                    if (!belmeno_tipOnPath || belmeno_lastTipRow != row)
                    {
                        belmeno_tipOnPath = true;
                        belmeno_lastTipRow = row;
                        belmeno_owner.belmeno_tooltip.SetToolTip(this, belmeno_owner.belmeno_items[row].SourcePath);
                    }
                }
                else if (belmeno_tipOnPath)
                {
                    belmeno_tipOnPath = false;
                    belmeno_owner.belmeno_tooltip.SetToolTip(this, "");
                }
                // 拖动滑块
                if (belmeno_dragRow >= 0 && e.X >= belmeno_colX[3] && e.X < belmeno_colX[3] + belmeno_colW[3])
                {
                    // The level follows the pointer only while it stays over the level column.
                    // belmeno_dragRow is cleared on mouse up.
                    belmeno_SetRowLevel(belmeno_dragRow, e.X);
                }
            }

            protected override void OnMouseLeave(EventArgs e)
            {
                base.OnMouseLeave(e);
                belmeno_hoverIndex = -1;
                belmeno_hoverAct = -1;
                belmeno_headerHover = false;
                Invalidate();
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left) return;
                // 滚动条拖拽
                if (e.X >= Width - 10 && belmeno_MaxScroll() > 0)
                {
                    belmeno_scroll = (int)(((float)(e.Y - belmeno_HeadH) / belmeno_RowsRegion()) * belmeno_MaxScroll());
                    belmeno_scroll = Math.Max(0, Math.Min(belmeno_MaxScroll(), belmeno_scroll));
                    Invalidate();
                    return;
                }
                if (e.Y < belmeno_HeadH)
                {
                    // Only the header checkbox reacts; clicks on captions do nothing.
                    if (belmeno_CheckRect(belmeno_colX[0], 0, belmeno_colW[0], belmeno_HeadH).Contains(e.Location))
                    {
                        belmeno_owner.belmeno_ToggleAll();
                    }
                    return;
                }
                int row = belmeno_RowAt(e.Y);
                if (row < 0) return;
                BelmenoImageItem item = belmeno_owner.belmeno_items[row];
                int rowTop = belmeno_HeadH + row * belmeno_RowH - belmeno_scroll;
                // Columns are tested left to right; clicks in the thumbnail, name, size, volume
                // and drop columns do nothing.
                if (e.X >= belmeno_colX[0] && e.X < belmeno_colX[0] + belmeno_colW[0])
                {
                    belmeno_owner.belmeno_ToggleChecked(item);
                    return;
                }
                if (e.X >= belmeno_colX[3] && e.X < belmeno_colX[3] + belmeno_colW[3])
                {
                    // The drag starts here; OnMouseMove continues it and OnMouseUp ends it.
                    belmeno_dragRow = row;
                    belmeno_SetRowLevel(row, e.X);
                    return;
                }
                if (e.X >= belmeno_colX[4] && e.X < belmeno_colX[4] + belmeno_colW[4])
                {
                    belmeno_owner.belmeno_fmtMenuTarget = item;
                    // The menu opens at the click point, and its handler edits
                    // belmeno_fmtMenuTarget.
                    belmeno_owner.belmeno_fmtMenu.Show(this, e.Location);
                    return;
                }
                if (e.X >= belmeno_colX[8] && e.X < belmeno_colX[8] + belmeno_colW[8])
                {
                    int act = belmeno_ActAt(rowTop, e.X, e.Y);
                    if (act == 0)
                    {
                        belmeno_owner.belmeno_ShowPreview(item);
                    }
                    else if (act == 1)
                    {
                        // Removal is ignored during a run.
                        if (!belmeno_owner.belmeno_busy) belmeno_owner.belmeno_RemoveItem(item);
                    }
                    else if (act == 2)
                    {
                        // Reveals the output when it exists, otherwise the source; nothing happens
                        // if neither file is present.
                        string target = !string.IsNullOrEmpty(item.OutputPath) && File.Exists(item.OutputPath)
                            ? item.OutputPath
                            : item.SourcePath;
                        if (File.Exists(target))
                        {
                            try
                            {
                                // explorer.exe with /select opens the containing folder with the
                                // file highlighted; the path is quoted so spaces survive.
                                Process.Start("explorer.exe", "/select,\"" + target + "\"");
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                // Any button release ends a level drag.
                belmeno_dragRow = -1;
            }

            private void belmeno_SetRowLevel(int row, int x)
            {
                BelmenoImageItem item = belmeno_owner.belmeno_items[row];
                // The same rectangle as belmeno_PaintRowSlider, so the clicked x matches the
                // drawn knob.
                int level = BelmenoUI.LevelAt(new Rectangle(belmeno_colX[3], 0, belmeno_colW[3], belmeno_RowH), x);
                if (level != item.LevelIndex)
                {
                    // The stored level is clamped to 1..10, and the estimate and repaint run only
                    // when the level changed.
                    item.LevelIndex = Math.Max(1, Math.Min(10, level));
                    item.belmeno_RefreshEstimate();
                    Invalidate();
                }
            }

            protected override void OnMouseWheel(MouseEventArgs e)
            {
                base.OnMouseWheel(e);
                // Each notch moves three rows whatever its Delta size: Delta −120 at scroll 0
                // gives 234, then clamped to belmeno_MaxScroll.
                belmeno_scroll = Math.Max(0, Math.Min(belmeno_MaxScroll(), belmeno_scroll - Math.Sign(e.Delta) * belmeno_RowH * 3));
                Invalidate();
            }

            protected override void OnResize(EventArgs e)
            {
                base.OnResize(e);
                belmeno_ComputeCols();
                // A taller list lowers the maximum scroll, so the offset is clamped again.
                belmeno_scroll = Math.Max(0, Math.Min(belmeno_MaxScroll(), belmeno_scroll));
            }

            protected override void OnMouseEnter(EventArgs e)
            {
                base.OnMouseEnter(e);
                // Taking focus on hover lets mouse-wheel input reach this control.
                if (!Focused)
                {
                    Focus();
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                // Columns are recomputed before each paint so they match the current width.
                belmeno_ComputeCols();
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle rowsRegion = new Rectangle(0, belmeno_HeadH, Width, belmeno_RowsRegion());
                using (var whiteBrush = new SolidBrush(BelmenoUI.White)) g.FillRectangle(whiteBrush, rowsRegion);
                using (var headerBrush = new SolidBrush(BelmenoUI.HeaderBg)) g.FillRectangle(headerBrush, 0, 0, Width, belmeno_HeadH);
                using (var hPen = new Pen(Color.FromArgb(236, 238, 244), 1f)) g.DrawLine(hPen, 0, belmeno_HeadH, Width, belmeno_HeadH);

                // 表头复选框
                bool all = belmeno_owner.belmeno_items.Count > 0 && belmeno_owner.belmeno_checkedIds.Count == belmeno_owner.belmeno_items.Count;
                belmeno_PaintCheckbox(g, belmeno_CheckRect(belmeno_colX[0], 0, belmeno_colW[0], belmeno_HeadH), all);
                for (int c = 2; c < 9; c++)
                {
                    TextRenderer.DrawText(g, belmeno_Captions[c], BelmenoUI.Font85,
                        new Rectangle(belmeno_colX[c], 0, belmeno_colW[c], belmeno_HeadH), BelmenoUI.HeaderText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }

                if (belmeno_owner.belmeno_items.Count == 0)
                {
                    belmeno_PaintEmptyState(g, rowsRegion);
                    return;
                }

                // Only visible rows are drawn: scroll 100 with 356 px of row space gives rows 1 to
                // (100 + 356 + 77) / 78 = 6, capped at the last item.
                int firstRow = belmeno_scroll / belmeno_RowH;
                int lastRow = Math.Min(belmeno_owner.belmeno_items.Count - 1, (belmeno_scroll + belmeno_RowsRegion() + belmeno_RowH - 1) / belmeno_RowH);
                using var sf = BelmenoUI.Typographic();
                for (int row = firstRow; row <= lastRow; row++)
                {
                    int y = belmeno_HeadH + row * belmeno_RowH - belmeno_scroll;
                    BelmenoImageItem item = belmeno_owner.belmeno_items[row];
                    bool isChecked = belmeno_owner.belmeno_checkedIds.Contains(item.Id);

                    // Checked colour takes precedence over hover; checked rows also get a 3 px
                    // accent bar at the left.
                    using (var rowBrush = new SolidBrush(isChecked ? BelmenoUI.SelectedRow : (row == belmeno_hoverIndex ? BelmenoUI.HoverRow : BelmenoUI.White)))
                        g.FillRectangle(rowBrush, 0, y, Width - 8, belmeno_RowH);
                    if (isChecked)
                    {
                        using (var accBrush = new SolidBrush(BelmenoUI.Accent)) g.FillRectangle(accBrush, 0, y, 3, belmeno_RowH);
                    }
                    // The separator stops 8 px short of the right edge, leaving the scrollbar lane
                    // clear.
                    using (var sepPen = new Pen(BelmenoUI.RowSeparator, 1f)) g.DrawLine(sepPen, 0, y + belmeno_RowH - 1, Width - 8, y + belmeno_RowH - 1);

                    // 列：复选框
                    belmeno_PaintCheckbox(g, belmeno_CheckRect(belmeno_colX[0], y, belmeno_colW[0], belmeno_RowH), isChecked);
                    // 缩略图
                    belmeno_PaintThumb(g, item, new Rectangle(belmeno_colX[1] + (belmeno_colW[1] - 52) / 2, y + 13, 52, 52));
                    // 文件名 + 状态
                    belmeno_PaintName(g, item, row, new Rectangle(belmeno_colX[2], y, belmeno_colW[2], belmeno_RowH), sf);
                    // 档位滑块
                    belmeno_PaintRowSlider(g, item, new Rectangle(belmeno_colX[3], y, belmeno_colW[3], belmeno_RowH));
                    // 格式
                    belmeno_PaintFormat(g, item, new Rectangle(belmeno_colX[4], y, belmeno_colW[4], belmeno_RowH));
                    // 尺寸对比
                    belmeno_PaintDuo(g, "原", belmeno_owner.belmeno_SizeOld(item), "新", belmeno_owner.belmeno_SizeNew(item), new Rectangle(belmeno_colX[5], y, belmeno_colW[5], belmeno_RowH));
                    // 体积对比
                    belmeno_PaintDuo(g, "原", belmeno_owner.belmeno_VolOld(item), "新", belmeno_owner.belmeno_VolNew(item), new Rectangle(belmeno_colX[6], y, belmeno_colW[6], belmeno_RowH));
                    // 降幅徽章
                    belmeno_PaintDrop(g, item, new Rectangle(belmeno_colX[7], y, belmeno_colW[7], belmeno_RowH));
                    // 操作
                    belmeno_PaintActs(g, row, new Rectangle(belmeno_colX[8], y, belmeno_colW[8], belmeno_RowH));
                }

                // 滚动条
                int maxScroll = belmeno_MaxScroll();
                if (maxScroll > 0)
                {
                    int rr = belmeno_RowsRegion();
                    // Thumb height is row space squared over content height, at least 24: 356 ×
                    // 356 / 780 ≈ 162. Its top moves through the remaining 194 px in proportion to
                    // scroll over the maximum.
                    int tH = Math.Max(24, (int)((float)rr * belmeno_RowsRegion() / (belmeno_owner.belmeno_items.Count * belmeno_RowH)));
                    int tY = belmeno_HeadH + (int)((rr - tH) * ((float)belmeno_scroll / maxScroll));
                    using (var trackBrush = new SolidBrush(BelmenoUI.TrackGray))
                    using (GraphicsPath p = BelmenoUI.RoundedRect(new Rectangle(Width - 7, tY, 5, tH), 2))
                    {
                        g.FillPath(trackBrush, p);
                    }
                }
            }

            /// <summary>
            /// Checked draws an accent box with a white tick through three points; unchecked draws
            /// a white box with a grey border.
            /// </summary>
            private void belmeno_PaintCheckbox(Graphics g, Rectangle r, bool isChecked)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                if (isChecked)
                {
                    using (var accBrush = new SolidBrush(BelmenoUI.Accent))
                    using (GraphicsPath p = BelmenoUI.RoundedRect(r, 3))
                    {
                        g.FillPath(accBrush, p);
                    }
                    using (var tickPen = new Pen(Color.White, 1.8f))
                    {
                        g.DrawLines(tickPen, new[]
                        {
                            new Point(r.X + 3, r.Y + r.Height / 2 + 1),
                            new Point(r.X + r.Width / 2 - 1, r.Bottom - 4),
                            new Point(r.Right - 3, r.Y + 4)
                        });
                    }
                }
                else
                {
                    using (var whiteBrush = new SolidBrush(BelmenoUI.White))
                    using (var borderPen = new Pen(Color.FromArgb(198, 203, 219), 1.4f))
                    using (GraphicsPath p = BelmenoUI.RoundedRect(r, 3))
                    {
                        g.FillPath(whiteBrush, p);
                        g.DrawPath(borderPen, p);
                    }
                }
            }

            /// <summary>
            /// Reads the cached bitmap under the lock; a missing or null entry paints only the
            /// rounded background. The 104 px thumbnail is drawn scaled into the 52 px box, clipped
            /// to the rounded shape, and the previous clip is put back.
            /// </summary>
            private void belmeno_PaintThumb(Graphics g, BelmenoImageItem item, Rectangle r)
            {
                Bitmap thumb;
                lock (belmeno_owner.belmeno_thumbLock)
                {
                    belmeno_owner.belmeno_thumbs.TryGetValue(item.Id, out thumb);
                }
                using Region oldClip = g.Clip;
                using (GraphicsPath p = BelmenoUI.RoundedRect(r, 8))
                {
                    g.SetClip(p);
                    using (var tbBrush = new SolidBrush(BelmenoUI.ThumbBg)) g.FillPath(tbBrush, p);
                    if (thumb != null) g.DrawImage(thumb, r);
                    g.Clip = oldClip;
                }
                g.SmoothingMode = SmoothingMode.AntiAlias;
            }

            /// <summary>
            /// File name on top and status below, each shortened in the middle to the column width
            /// less 12 px; the status colour comes from belmeno_StatusColor.
            /// </summary>
            private void belmeno_PaintName(Graphics g, BelmenoImageItem item, int index, Rectangle rect, StringFormat sf)
            {
                var nameRect = new Rectangle(rect.X + 6, rect.Y + 16, rect.Width - 12, 20);
                string fileName = BelmenoUI.TruncateMiddle(g, item.FileName, BelmenoUI.Font9, nameRect.Width);
                TextRenderer.DrawText(g, fileName, BelmenoUI.Font9, nameRect, BelmenoUI.TextDark,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                string status = belmeno_owner.belmeno_StatusText(item);
                var statusRect = new Rectangle(rect.X + 6, rect.Y + 42, rect.Width - 12, 16);
                string st = BelmenoUI.TruncateMiddle(g, status, BelmenoUI.Font8, statusRect.Width);
                TextRenderer.DrawText(g, st, BelmenoUI.Font8, statusRect, belmeno_owner.belmeno_StatusColor(item),
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            /// <summary>
            /// Uses the same column rectangle that belmeno_SetRowLevel passes to LevelAt, moved
            /// down to this row.
            /// </summary>
            private void belmeno_PaintRowSlider(Graphics g, BelmenoImageItem item, Rectangle rect)
            {
                BelmenoUI.DrawLevelSlider(g, rect, item.LevelIndex);
            }

            private void belmeno_PaintFormat(Graphics g, BelmenoImageItem item, Rectangle rect)
            {
                var fr = new Rectangle(rect.X + 10, rect.Y + 23, rect.Width - 20, 32);
                using (var whiteBrush = new SolidBrush(BelmenoUI.White))
                using (var borderPen = new Pen(BelmenoUI.Border, 1f))
                using (GraphicsPath p = BelmenoUI.RoundedRect(fr, 7))
                {
                    g.FillPath(whiteBrush, p);
                    g.DrawPath(borderPen, p);
                }
                // Any format other than PNG or JPEG is labelled WEBP.
                string txt = item.OutFormat == BelmenoOutFormat.Png ? "PNG" : (item.OutFormat == BelmenoOutFormat.Jpeg ? "JPEG" : "WEBP");
                TextRenderer.DrawText(g, txt, BelmenoUI.Font85, new Rectangle(fr.X + 10, fr.Y, 60, fr.Height),
                    BelmenoUI.TextDark, TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(g, "▼", BelmenoUI.Font65, new Rectangle(fr.Right - 22, fr.Y, 18, fr.Height),
                    BelmenoUI.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            /// <summary>
            /// Two centred lines: the muted tag and old value with a strike line, then the tag, an
            /// accent arrow and the new value in bold.
            /// </summary>
            private void belmeno_PaintDuo(Graphics g, string tag1, string oldVal, string tag2, string newVal, Rectangle rect)
            {
                using StringFormat sf = BelmenoUI.Typographic();
                int topY = rect.Y + 20;
                SizeF oldSz = g.MeasureString(oldVal, BelmenoUI.Font85, int.MaxValue, sf);
                SizeF tagSz = g.MeasureString(tag1, BelmenoUI.Font75, int.MaxValue, sf);
                // Centring uses the measured widths plus the 6 px gap between tag and value.
                float tx = rect.X + (rect.Width - (oldSz.Width + tagSz.Width + 6)) / 2f;
                TextRenderer.DrawText(g, tag1, BelmenoUI.Font75, new Rectangle((int)tx, topY, (int)tagSz.Width + 6, 16),
                    BelmenoUI.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                tx += tagSz.Width + 6;
                TextRenderer.DrawText(g, oldVal, BelmenoUI.Font85, new Rectangle((int)tx, topY, (int)oldSz.Width + 8, 16),
                    BelmenoUI.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                using (var grayPen = new Pen(BelmenoUI.TextMuted, 1f))
                {
                    // The strike line spans the old value's measured width less a pixel, and at
                    // least 1 px.
                    float lx = (int)Math.Max(tx + 2, tx + oldSz.Width - 1);
                    g.DrawLine(grayPen, (int)tx + 1, topY + 8, lx, topY + 8);
                }
                int botY = rect.Y + 42;
                SizeF nv = g.MeasureString(newVal, BelmenoUI.Font8Bold, int.MaxValue, sf);
                SizeF t2 = g.MeasureString(tag2, BelmenoUI.Font75, int.MaxValue, sf);
                SizeF arr = g.MeasureString("→", BelmenoUI.Font75, int.MaxValue, sf);
                // The bottom line's width adds 4 px after the tag and 8 px after the arrow, the
                // same gaps used to advance bx.
                float bx = rect.X + (rect.Width - (nv.Width + t2.Width + arr.Width + 12)) / 2f;
                TextRenderer.DrawText(g, tag2, BelmenoUI.Font75, new Rectangle((int)bx, botY, (int)t2.Width + 4, 16),
                    BelmenoUI.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                bx += t2.Width + 4;
                TextRenderer.DrawText(g, "→", BelmenoUI.Font75, new Rectangle((int)bx, botY, (int)arr.Width + 4, 16),
                    BelmenoUI.Accent, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                bx += arr.Width + 8;
                TextRenderer.DrawText(g, newVal, BelmenoUI.Font8Bold, new Rectangle((int)bx, botY, (int)nv.Width + 8, 16),
                    BelmenoUI.TextDark, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            private void belmeno_PaintDrop(Graphics g, BelmenoImageItem item, Rectangle rect)
            {
                string text = belmeno_owner.belmeno_DropText(item);
                bool valid = belmeno_owner.belmeno_DropValid(item);
                Size tsz = TextRenderer.MeasureText(text, BelmenoUI.Font8);
                // The badge is 16 px wider than the text and 22 px tall; the 11 px radius gives it
                // round ends.
                var badge = new Rectangle(rect.X + (rect.Width - tsz.Width - 16) / 2, rect.Y + rect.Height / 2 - 11, tsz.Width + 16, 22);
                // Accent fill when belmeno_DropValid holds, the grey badge colour otherwise.
                using (var badgeBrush = new SolidBrush(valid ? BelmenoUI.Accent : BelmenoUI.BadgeNa))
                using (GraphicsPath p = BelmenoUI.RoundedRect(badge, 11))
                {
                    g.FillPath(badgeBrush, p);
                }
                TextRenderer.DrawText(g, text, BelmenoUI.Font8, badge, valid ? Color.White : BelmenoUI.TextMuted,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }

            private void belmeno_PaintActs(Graphics g, int rowIndex, Rectangle rect)
            {
                for (int i = 0; i < 3; i++)
                {
                    var b = new Rectangle(rect.X + i * 34 + 4, rect.Y + 24, 30, 30);
                    // Hover fill and the accent icon colour apply only to the button under the
                    // pointer in the hovered row.
                    bool hoverOn = rowIndex == belmeno_hoverIndex && i == belmeno_hoverAct;
                    if (hoverOn)
                    {
                        using (var hoverBrush = new SolidBrush(Color.FromArgb(238, 240, 248)))
                        using (GraphicsPath p = BelmenoUI.RoundedRect(b, 7))
                        {
                            g.FillPath(hoverBrush, p);
                        }
                    }
                    Color icon = hoverOn ? BelmenoUI.Accent : BelmenoUI.IconIdle;
                    if (i == 0)
                    {
                        BelmenoUI.DrawEyeIcon(g, new Rectangle(b.X + 7, b.Y + 8, 16, 14), icon);
                    }
                    else if (i == 1)
                    {
                        BelmenoUI.DrawTrashIcon(g, new Rectangle(b.X + 8, b.Y + 7, 14, 16), icon);
                    }
                    else
                    {
                        BelmenoUI.DrawFolderIcon(g, new Rectangle(b.X + 7, b.Y + 8, 16, 14), icon, false);
                    }
                }
            }

            private void belmeno_PaintEmptyState(Graphics g, Rectangle region)
            {
                const int blockH = 252;
                int top = region.Y + Math.Max(12, (region.Height - blockH) / 2);
                var box = new Rectangle(region.X + (region.Width - 400) / 2, top, 400, 220);
                using (var dashPen = new Pen(Color.FromArgb(198, 203, 219), 1.6f))
                {
                    dashPen.DashStyle = DashStyle.Dash;
                    using (GraphicsPath p = BelmenoUI.RoundedRect(new Rectangle(box.X + 1, box.Y + 1, box.Width - 2, box.Height - 2), 14))
                    {
                        g.DrawPath(dashPen, p);
                    }
                }
                int ilTop = box.Y + 57;
                var il = new Rectangle(box.X + box.Width / 2 - 26, ilTop, 52, 46);
                using (var iconPen = new Pen(BelmenoUI.IconIdle, 1.4f))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (GraphicsPath framePath = BelmenoUI.RoundedRect(il, 4)) g.DrawPath(iconPen, framePath);
                    g.DrawEllipse(iconPen, il.X + 12, il.Y + 10, 7, 7);
                    g.DrawLines(iconPen, new[] { new Point(il.X + 4, il.Bottom - 8), new Point(il.X + 16, il.Y + 22), new Point(il.X + 26, il.Y + 32), new Point(il.X + 36, il.Y + 20), new Point(il.Right - 4, il.Bottom - 8) });
                }
                TextRenderer.DrawText(g, "拖入图片开始压缩", BelmenoUI.Font9Bold, new Rectangle(box.X, ilTop + 58, box.Width, 20),
                    BelmenoUI.Accent, TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, "文件或整个文件夹均可拖入 · Ctrl+V 可直接粘贴图片", BelmenoUI.Font8, new Rectangle(box.X, ilTop + 90, box.Width, 16),
                    BelmenoUI.TextMuted, TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, "支持 JPG / PNG / WEBP / BMP / GIF / TIFF / HEIC", BelmenoUI.Font8, new Rectangle(region.X, box.Bottom + 14, region.Width, 18),
                    BelmenoUI.TextHint, TextFormatFlags.HorizontalCenter);
            }
        }

        // ================================================================
        // 批量设置条
        // ================================================================
        private sealed class BelmenoBatchBar : Panel
        {
            /// <summary>
            /// Width of the control group; the group is centred in the bar and starts at least 20
            /// px from the left.
            /// </summary>
            private const int belmeno_GroupW = 770;
            private readonly MainForm belmeno_owner;
            private readonly BelmenoSlider belmeno_slider;
            private readonly BelmenoSegment belmeno_segment;
            private readonly BelmenoFlatButton belmeno_apply;
            private readonly Label belmeno_lblLevel;
            private readonly Label belmeno_lblFmt;
            /// <summary>
            /// Pill showing the checked count; belmeno_Layout moves it with the group.
            /// </summary>
            private Rectangle belmeno_pillRect = new Rectangle(150, 13, 92, 26);
            private int belmeno_startX = 20;

            public BelmenoBatchBar(MainForm owner)
            {
                belmeno_owner = owner;
                DoubleBuffered = true;
                ResizeRedraw = true;
                belmeno_lblLevel = new Label { Text = "档位", AutoSize = true, ForeColor = BelmenoUI.TextMuted };
                // Starts from the saved default level, so the owner's settings must be loaded
                // before this bar is built.
                belmeno_slider = new BelmenoSlider { Size = new Size(130, 30), Value = owner.belmeno_settings.DefaultLevel };
                belmeno_lblFmt = new Label { Text = "格式", AutoSize = true, ForeColor = BelmenoUI.TextMuted };
                // The default format's integer value is used as the segment index.
                belmeno_segment = new BelmenoSegment { Size = new Size(180, 30), SelectedIndex = (int)owner.belmeno_settings.DefaultFormat };
                belmeno_apply = new BelmenoFlatButton
                {
                    Style = BelmenoFlatButton.BelmenoStyle.Accent,
                    Text = "应用到选中",
                    Size = new Size(106, 32)
                };
                belmeno_apply.Click += (s, e) => belmeno_owner.belmeno_ApplyBatch();
                Controls.AddRange(new Control[] { belmeno_lblLevel, belmeno_slider, belmeno_lblFmt, belmeno_segment, belmeno_apply });
                belmeno_Layout();
                Resize += (s, e) => belmeno_Layout();
            }

            private void belmeno_Layout()
            {
                // A 1120 px bar gives a start of (1120 − 770) / 2 = 175; any bar narrower than 810
                // px pins the group at 20.
                belmeno_startX = Math.Max(20, (Width - belmeno_GroupW) / 2);
                belmeno_pillRect = new Rectangle(belmeno_startX + 114, 13, 92, 26);
                belmeno_lblLevel.Location = new Point(belmeno_startX + 230, 20);
                belmeno_slider.Location = new Point(belmeno_startX + 268, 14);
                belmeno_lblFmt.Location = new Point(belmeno_startX + 422, 20);
                belmeno_segment.Location = new Point(belmeno_startX + 460, 13);
                belmeno_apply.Location = new Point(belmeno_startX + 664, 13);
                Invalidate();
            }

            public int belmeno_Level
            {
                get { return belmeno_slider.Value; }
            }

            public BelmenoOutFormat belmeno_Format
            {
                // Index 0 reads as PNG, 1 as JPEG and any other as WEBP; belmeno_SyncFromSettings
                // writes the enum's integer value back as the index, so both directions agree only
                // when the enum numbers follow that order.
                get { return belmeno_segment.SelectedIndex == 0 ? BelmenoOutFormat.Png : (belmeno_segment.SelectedIndex == 1 ? BelmenoOutFormat.Jpeg : BelmenoOutFormat.Webp); }
            }

            public void belmeno_SyncFromSettings()
            {
                belmeno_slider.Value = belmeno_owner.belmeno_settings.DefaultLevel;
                belmeno_segment.SelectedIndex = (int)belmeno_owner.belmeno_settings.DefaultFormat;
            }

            public void belmeno_RefreshCount()
            {
                // Only repaints, because the count is read from the owner's checked set at paint
                // time.
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var bgBrush = new SolidBrush(BelmenoUI.BatchBg)) g.FillRectangle(bgBrush, ClientRectangle);
                using (var topPen = new Pen(BelmenoUI.BatchBorder, 1f)) g.DrawLine(topPen, 0, 0, Width, 0);
                TextRenderer.DrawText(g, "⚙ 批量设置", BelmenoUI.Font9Bold, new Rectangle(belmeno_startX, 0, 90, Height),
                    BelmenoUI.Accent, TextFormatFlags.VerticalCenter);
                using (var pillBrush = new SolidBrush(BelmenoUI.White))
                using (var pillPen = new Pen(BelmenoUI.BatchBorder, 1f))
                using (GraphicsPath p = BelmenoUI.RoundedRect(belmeno_pillRect, 10))
                {
                    g.FillPath(pillBrush, p);
                    g.DrawPath(pillPen, p);
                }
                TextRenderer.DrawText(g, "已选 " + belmeno_owner.belmeno_checkedIds.Count + " 张", BelmenoUI.Font85,
                    belmeno_pillRect, BelmenoUI.TextMid, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        // ================================================================
        // 底栏
        // ================================================================
        private sealed class BelmenoBottomBar : Panel
        {
            /// <summary>
            /// Mode box position; the folder button sits 10 px to its right at x = 270.
            /// </summary>
            private const int belmeno_ModeBoxX = 80;
            private const int belmeno_ModeBoxW = 180;
            private readonly MainForm belmeno_owner;
            private readonly BelmenoDropBox belmeno_modeBox;
            private readonly BelmenoFlatButton belmeno_start;
            private bool belmeno_folderHover;

            public BelmenoBottomBar(MainForm owner)
            {
                belmeno_owner = owner;
                DoubleBuffered = true;
                ResizeRedraw = true;
                belmeno_modeBox = new BelmenoDropBox { Bounds = new Rectangle(belmeno_ModeBoxX, 10, belmeno_ModeBoxW, 32) };
                // Opens the mode menu 2 px below the box.
                belmeno_modeBox.Click += (s, e) => belmeno_owner.belmeno_modeMenu.Show(belmeno_modeBox, new Point(0, belmeno_modeBox.Height + 2));
                belmeno_start = new BelmenoFlatButton
                {
                    Style = BelmenoFlatButton.BelmenoStyle.Accent,
                    Text = "开始处理",
                    Size = new Size(110, 32),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right
                };
                belmeno_start.Click += (s, e) => belmeno_owner.belmeno_StartOrCancel();
                Controls.Add(belmeno_modeBox);
                Controls.Add(belmeno_start);
                // The start/cancel button is pinned 16 px from the right edge now and on each
                // resize.
                belmeno_start.Location = new Point(Width - 16 - belmeno_start.Width, 10);
                Resize += (s, e) => belmeno_start.Location = new Point(Width - 16 - belmeno_start.Width, 10);
                // Hover for the folder button is tracked by hand, because the button is painted
                // rather than a control.
                MouseMove += (s, e) =>
                {
                    bool was = belmeno_folderHover;
                    belmeno_folderHover = belmeno_FolderVisible() && belmeno_FolderRect().Contains(e.Location);
                    if (was != belmeno_folderHover) Invalidate();
                };
                MouseLeave += (s, e) => { belmeno_folderHover = false; Invalidate(); };
                MouseDown += (s, e) =>
                {
                    // A left click on the folder button opens the folder dialog; the button exists
                    // only in CustomFolder mode.
                    if (e.Button == MouseButtons.Left && belmeno_FolderVisible())
                    {
                        if (belmeno_FolderRect().Contains(e.Location))
                        {
                            belmeno_owner.belmeno_ChooseFolder();
                        }
                    }
                };
            }

            private Rectangle belmeno_FolderRect()
            {
                return new Rectangle(belmeno_ModeBoxX + belmeno_ModeBoxW + 10, 10, 32, 32);
            }

            private bool belmeno_FolderVisible()
            {
                return belmeno_owner.belmeno_settings.OutputMode == BelmenoOutputMode.CustomFolder;
            }

            public void belmeno_SyncFromSettings()
            {
                int index = Array.IndexOf(belmeno_owner.belmeno_modes, belmeno_owner.belmeno_settings.OutputMode);
                // An OutputMode not listed in belmeno_modes shows the second entry's text.
                belmeno_modeBox.Text = index >= 0 ? belmeno_modeTexts[index] : belmeno_modeTexts[1];
                // The same button reads 取消 while busy, matching the two roles of
                // belmeno_StartOrCancel.
                belmeno_start.Text = belmeno_owner.belmeno_busy ? "取消" : "开始处理";
                Invalidate();
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var topPen = new Pen(BelmenoUI.RowSeparator, 1f)) g.DrawLine(topPen, 0, 0, Width, 0);
                TextRenderer.DrawText(g, "保存位置", BelmenoUI.Font9, new Rectangle(16, 10, 60, 32),
                    BelmenoUI.TextMid, TextFormatFlags.VerticalCenter);
                // The folder button is painted only in CustomFolder mode, with a light fill while
                // hovered.
                if (belmeno_FolderVisible())
                {
                    Rectangle fr = belmeno_FolderRect();
                    if (belmeno_folderHover)
                    {
                        using (var hoverBrush = new SolidBrush(Color.FromArgb(238, 240, 248)))
                        using (GraphicsPath p = BelmenoUI.RoundedRect(fr, 7))
                        {
                            g.FillPath(hoverBrush, p);
                        }
                    }
                    BelmenoUI.DrawFolderIcon(g, new Rectangle(fr.X + 8, fr.Y + 9, 16, 14), BelmenoUI.TextMid, false);
                }

                bool busy = belmeno_owner.belmeno_busy;
                const int nodeY = 50;
                if (busy)
                {
                    // The progress track is at least 200 px, otherwise the bar width less 220 for
                    // the label: 1120 px gives 900 px, and 3 of 12 done fill 225 px.
                    int pw = Math.Max(200, Width - 220);
                    var track = new Rectangle(16, nodeY + 8, pw, 6);
                    using (var trackBrush = new SolidBrush(BelmenoUI.BadgeNa))
                    using (GraphicsPath p = BelmenoUI.RoundedRect(track, 3))
                    {
                        g.FillPath(trackBrush, p);
                    }
                    float pct = belmeno_owner.belmeno_progressTotal > 0
                        ? (float)belmeno_owner.belmeno_progressDone / belmeno_owner.belmeno_progressTotal : 0f;
                    int fw = (int)Math.Round(pw * pct);
                    // Nothing is filled until the first item completes.
                    if (fw > 0)
                    {
                        var fill = new Rectangle(16, nodeY + 8, fw, 6);
                        using (var accBrush = new SolidBrush(BelmenoUI.Accent))
                        using (GraphicsPath p = BelmenoUI.RoundedRect(fill, 3))
                        {
                            g.FillPath(accBrush, p);
                        }
                    }
                    // Shows done/total, and the worker count unless cancelling.
                    string label = belmeno_owner.belmeno_cancelRequested
                        ? "正在取消… " + belmeno_owner.belmeno_progressDone + "/" + belmeno_owner.belmeno_progressTotal
                        : "处理中… " + belmeno_owner.belmeno_progressDone + "/" + belmeno_owner.belmeno_progressTotal
                          + "（并发 " + belmeno_owner.belmeno_workers + " 线程）";
                    TextRenderer.DrawText(g, label, BelmenoUI.Font85, new Rectangle(16 + pw + 16, nodeY, Width - pw - 48, 24),
                        BelmenoUI.TextMid, TextFormatFlags.VerticalCenter);
                    // While busy the folder path box is not drawn.
                    return;
                }

                // Outside a run, CustomFolder mode shows the chosen folder, or a hint when none is
                // set.
                if (belmeno_owner.belmeno_settings.OutputMode == BelmenoOutputMode.CustomFolder)
                {
                    var pathBox = new Rectangle(16, nodeY, Width - 32, 30);
                    using (var pathBrush = new SolidBrush(BelmenoUI.PathBg))
                    using (GraphicsPath p = BelmenoUI.RoundedRect(pathBox, 7))
                    {
                        g.FillPath(pathBrush, p);
                    }
                    bool hasFolder = !string.IsNullOrEmpty(belmeno_owner.belmeno_settings.CustomFolder);
                    using (StringFormat sf = BelmenoUI.Typographic())
                    {
                        float x = pathBox.X + 12;
                        SizeF tagSz = g.MeasureString("输出到：", BelmenoUI.Font85, int.MaxValue, sf);
                        TextRenderer.DrawText(g, "输出到：", BelmenoUI.Font85, new Rectangle((int)x, pathBox.Y, (int)tagSz.Width + 6, pathBox.Height),
                            BelmenoUI.TextMid, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                        x += tagSz.Width;
                        // Space left for the path after the tag and 12 px of right padding; the
                        // path is shortened in the middle to fit, with at least 20 px allowed.
                        int wLeft = (int)(pathBox.Right - 12 - x);
                        string shown = hasFolder
                            ? BelmenoUI.TruncateMiddle(g, belmeno_owner.belmeno_settings.CustomFolder, BelmenoUI.Font85, Math.Max(20, wLeft))
                            : "尚未选择目标文件夹";
                        TextRenderer.DrawText(g, shown, BelmenoUI.Font85, new Rectangle((int)x, pathBox.Y, wLeft + 8, pathBox.Height),
                            hasFolder ? BelmenoUI.Accent : BelmenoUI.TextMuted, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    }
                }
            }
        }
    }
}
