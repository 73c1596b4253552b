/*
 * Builds and shows two fixed-size modal forms on the caller's thread. Both use the same frame
 * helper and flat buttons, and each form is disposed when ShowDialog returns. The confirmation
 * returns its answer as a bool. The summary returns nothing and may offer to reveal the output
 * file in Explorer. A button closes its form by setting the form's DialogResult in its Click
 * handler, so each method only adds controls and then blocks in ShowDialog until a closing button
 * is clicked or the window is closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace GalveVan
{
    /// <summary>
    /// The two modal dialogs of a run: the confirmation before overwriting sources, and the
    /// summary after a run with failures.
    /// </summary>
    internal static class BelmenoAlertDialog
    {
        /// <summary>
        /// True only when the user confirms. Closing the dialog any other way counts as 取消.
        /// </summary>
        public static bool ShowConfirm(IWin32Window owner, int count)
        {
            using (Form belmeno_form = belmeno_NewForm("覆盖源文件", 400, 170))
            {
                // The icon and the message sit side by side at fixed pixel positions inside the
                // 400×170 client area. Nothing is laid out automatically, so changing the size
                // means moving these rectangles too.
                belmeno_form.Controls.Add(new Label { Text = "⚠", Font = BelmenoUI.Font9Bold, ForeColor = BelmenoUI.Orange, Bounds = new Rectangle(24, 26, 24, 24) });
                // The count is inserted as is, so 3 reads 将覆盖 3 个源文件. The \n puts the question on
                // a second line inside the 60-pixel-high label.
                belmeno_form.Controls.Add(new Label
                {
                    Text = "将覆盖 " + count + " 个源文件，此操作不可撤销。\n确定继续吗？",
                    ForeColor = BelmenoUI.TextDark,
                    Bounds = new Rectangle(52, 26, 330, 60)
                });
                // Both buttons share the bottom row at y 116, with 取消 to the left of the
                // danger-styled 确认覆盖. The right button ends 24 pixels inside the right edge (276 +
                // 100 = 376 of 400).
                belmeno_AddButton(belmeno_form, "取消", BelmenoFlatButton.BelmenoStyle.Gray, new Rectangle(184, 116, 80, 32), DialogResult.Cancel);
                belmeno_AddButton(belmeno_form, "确认覆盖", BelmenoFlatButton.BelmenoStyle.Danger, new Rectangle(276, 116, 100, 32), DialogResult.OK);
                // Only the OK set by 确认覆盖 gives true. 取消 sets Cancel, and WinForms also returns
                // Cancel for a modal form closed with its close box.
                return belmeno_form.ShowDialog(owner) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Lists every failure line in a scrollable box. When outputPath is not empty, a second
        /// button reveals that file in Explorer, as the list's folder icon does.
        /// </summary>
        public static void ShowSummary(IWin32Window owner, string outputPath, int successCount, List<string> failures)
        {
            using (Form belmeno_form = belmeno_NewForm("处理结果", 460, 320))
            {
                // The heading turns orange whenever at least one failure exists. With 2 successes
                // and 0 failures it reads 成功 2 张，失败 0 张 in dark text.
                belmeno_form.Controls.Add(new Label
                {
                    Text = "成功 " + successCount + " 张，失败 " + failures.Count + " 张",
                    Font = BelmenoUI.Font9Bold,
                    ForeColor = failures.Count > 0 ? BelmenoUI.Orange : BelmenoUI.TextDark,
                    Bounds = new Rectangle(24, 20, 412, 24)
                });
                // Failures are joined one per line into a read-only, borderless box that scrolls
                // vertically, and TabStop false keeps focus off it. An empty list leaves the box
                // blank.
                belmeno_form.Controls.Add(new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    TabStop = false,
                    ScrollBars = ScrollBars.Vertical,
                    BorderStyle = BorderStyle.None,
                    BackColor = BelmenoUI.PathBg,
                    ForeColor = BelmenoUI.TextMid,
                    Font = BelmenoUI.Font85,
                    Text = string.Join(Environment.NewLine, failures),
                    Bounds = new Rectangle(24, 52, 412, 196)
                });
                // The reveal button is added only when a path is given. It uses DialogResult.None,
                // so clicking it leaves the summary open.
                if (!string.IsNullOrEmpty(outputPath))
                {
                    BelmenoFlatButton belmeno_reveal = belmeno_AddButton(belmeno_form, "打开所在文件夹", BelmenoFlatButton.BelmenoStyle.Outline, new Rectangle(224, 266, 120, 32), DialogResult.None);
                    belmeno_reveal.Click += (s, e) =>
                    {
                        try
                        {
                            // The /select, switch makes Explorer open the containing folder with
                            // the file highlighted, and the quotes keep a path with spaces as one
                            // argument. Any exception from starting the process is dropped, and
                            // the dialog stays as it was.
                            Process.Start("explorer.exe", "/select,\"" + outputPath + "\"");
                        }
                        catch
                        {
                        }
                    };
                }
                // 确定 is the button that closes the summary, at the right end of the same bottom
                // row.
                belmeno_AddButton(belmeno_form, "确定", BelmenoFlatButton.BelmenoStyle.Accent, new Rectangle(356, 266, 80, 32), DialogResult.OK);
                belmeno_form.ShowDialog(owner);
            }
        }

        private static Form belmeno_NewForm(string title, int width, int height)
        {
            // This is the shared frame: fixed border, no minimise or maximise box, no taskbar
            // entry, and centred on the owner passed to ShowDialog. ClientSize sets the inner
            // area, so the pixel bounds callers use do not include the title bar.
            return new Form
            {
                Text = title,
                ClientSize = new Size(width, height),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowInTaskbar = false,
                BackColor = BelmenoUI.White,
                Font = BelmenoUI.Font9
            };
        }

        /// <summary>
        /// A result other than None closes the dialog with that result.
        /// </summary>
        private static BelmenoFlatButton belmeno_AddButton(Form form, string text, BelmenoFlatButton.BelmenoStyle style, Rectangle bounds, DialogResult result)
        {
            BelmenoFlatButton belmeno_button = new BelmenoFlatButton { Style = style, Text = text, Bounds = bounds };
            if (result != DialogResult.None)
            {
                // Assigning DialogResult on a form shown with ShowDialog ends its modal loop. This
                // handler is therefore what closes the dialog and fixes the value ShowDialog
                // returns.
                belmeno_button.Click += (s, e) => form.DialogResult = result;
            }
            form.Controls.Add(belmeno_button);
            // The button is returned so a caller can attach its own Click handler, as the reveal
            // button does.
            return belmeno_button;
        }
    }
}
