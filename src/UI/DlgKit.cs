/*
 * Builds the parts of the small fixed-size input dialogs, and runs slow work without freezing the
 * UI. Prepare sets up the form, Caption and Box place an uppercase caption with its input 18
 * pixels below, and Btn adds buttons. Finish must come last, because it themes only the controls
 * already on the form. RunBusy shows a borderless modal box, starts the work once the box is on
 * screen, and closes it from the worker through BeginInvoke. LoadPreview reads an image into a
 * fresh bitmap so the source file is not held open.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// Shared construction pieces for the small input dialogs: caption above a box, buttons below,
    /// dark theme applied once every control exists.
    /// </summary>
    internal static class DlgKit
    {
        // Captions use a small monospace face; typed input uses Segoe UI at 10pt.
        public static readonly Font LabelFont = new Font("Consolas", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
        public static readonly Font InputFont = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point);

        /// <summary>
        /// ClientSize is given in 96-DPI units. With Dpi scaling and 96 as the design DPI, the form
        /// and its child coordinates are scaled up on higher-DPI screens.
        /// </summary>
        public static void Prepare(Form f, string title, int w, int h)
        {
            f.Text = title;
            f.FormBorderStyle = FormBorderStyle.FixedDialog;
            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.ShowInTaskbar = false;
            f.StartPosition = FormStartPosition.CenterParent;
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            f.ClientSize = new Size(w, h);
            f.Font = InputFont;
        }

        public static Label Caption(Control parent, string text, int x, int y, int w)
        {
            // The caption is uppercased with the invariant culture, so the result does not depend
            // on the user's locale. The label is 16 pixels tall with AutoEllipsis, so a long
            // caption is cut off rather than wrapped.
            var l = new Label
            {
                Text = text.ToUpperInvariant(), Location = new Point(x, y), Size = new Size(w, 16),
                Font = LabelFont, AutoEllipsis = true
            };
            parent.Controls.Add(l);
            return l;
        }

        public static TextBox Box(Control parent, string caption, string value, int x, int y, int w, int h = 0)
        {
            // The caption sits at y and the box 18 pixels lower, so a caption at y=56 puts the box
            // at 74. Callers step single-line rows by 48 to fit both.
            Caption(parent, caption, x, y, w);
            var tb = new TextBox
            {
                Location = new Point(x, y + 18), Width = w, Text = value ?? "", Font = InputFont
            };
            // A positive height makes the box multiline with a vertical scrollbar, and Enter
            // inserts a newline instead of pressing the form's default button. With h=0 the box
            // stays single-line at its font's height.
            if (h > 0)
            {
                tb.Multiline = true;
                tb.Height = h;
                tb.ScrollBars = ScrollBars.Vertical;
                tb.AcceptsReturn = true;
                tb.WordWrap = true;
            }
            parent.Controls.Add(tb);
            return tb;
        }

        public static Button Btn(Control parent, string text, int x, int y, int w, int h,
                                 EventHandler click)
        {
            var b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h) };
            if (click != null) b.Click += click;
            parent.Controls.Add(b);
            return b;
        }

        /// <summary>Dark shell + the labels' dim color, applied after every control exists.</summary>
        public static void Finish(Form f)
        {
            SpyTheme.ApplyDark(f, 0f);
            // Only direct children are visited, and the font test compares references. So only
            // labels made by Caption, which share the LabelFont instance, get the dim color.
            foreach (Control c in f.Controls)
                if (c is Label && ((Label)c).Font == LabelFont)
                    c.ForeColor = SpyTheme.WTextDim;
        }

        // -------------------------------------------- background work behind a wait box -----
        //
        // The work runs on a pool thread while a borderless modal dialog keeps the caller's message loop
        // alive; when the work ends the dialog is closed through BeginInvoke.

        /// <summary>
        /// Runs <paramref name="work"/> on a worker thread behind a modal message box and returns its
        /// bool, or false if it threw (logged).
        /// </summary>
        public static bool RunBusy(IWin32Window owner, string text, Func<bool> work)
        {
            // Both are set on the pool thread and read only after ShowDialog returns, which
            // follows the worker's posted Close.
            bool ok = false;
            Exception error = null;
            using (var dlg = new Form())
            {
                dlg.FormBorderStyle = FormBorderStyle.None;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.ShowInTaskbar = false;
                dlg.Size = new Size(380, 90);
                dlg.BackColor = SpyTheme.WPanel;
                var lbl = new Label
                {
                    Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter,
                    ForeColor = SpyTheme.WText, Font = new Font("Consolas", 10f)
                };
                dlg.Controls.Add(lbl);
                dlg.Disposed += (s, e) => lbl.Font.Dispose();
                dlg.Paint += (s, e) =>
                {
                    using (var pen = new Pen(SpyTheme.WCyan, 2f))
                        e.Graphics.DrawRectangle(pen, 1, 1, dlg.Width - 3, dlg.Height - 3);
                };
                dlg.Shown += (s, e) =>
                {
                    // Work starts in Shown rather than before ShowDialog, so the box is visible
                    // first and the Close request cannot arrive before the modal loop exists.
                    ThreadPool.QueueUserWorkItem(delegate
                    {
                        try { ok = work(); }
                        catch (Exception ex) { error = ex; }
                        try
                        {
                            // Close must run on the UI thread that owns the dialog, so it is
                            // posted. If the dialog's handle is already gone, BeginInvoke throws
                            // and the catch ignores it.
                            dlg.BeginInvoke(new MethodInvoker(delegate { dlg.Close(); }));
                        }
                        catch { /* closed already */ }
                    });
                };
                dlg.ShowDialog(owner);
            }
            if (error != null) Pelrerio.Libs.swLog.Error("RunBusy", error);
            // A thrown exception always gives false; otherwise the work's own bool is returned.
            return error == null && ok;
        }

        /// <summary>
        /// A preview for the signature and logo pickers, WITHOUT the file lock.
        /// <c>Image.FromFile</c> keeps the file open for the image's whole life; this copies the
        /// pixels out and lets the file go.
        /// </summary>
        public static Image LoadPreview(string file)
        {
            // An empty path, a missing file and an undecodable file all give null, so callers
            // treat null as "no image".
            if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file)) return null;
            try
            {
                // new Bitmap copies the pixels into memory; the using then disposes src, which
                // releases the file.
                using (Image src = Image.FromFile(file))
                    return new Bitmap(src);
            }
            catch
            {
                return null;   // an unreadable image just reads as "not displayable"
            }
        }
    }
}
