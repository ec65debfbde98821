/*
 * Polls the shared polygraph data list on a 40 ms timer and records the lowest, highest and latest
 * raw pulse, breathing and skin values seen since the window opened or was cleared, plus a capped
 * buffer of recent samples. Sample reads only entries added after lastIndex, so each one is
 * counted once, and then refreshes the label with a short report. Copy builds the full report with
 * up to the last 500 samples, puts it on the clipboard and saves it to the desktop. A static field
 * keeps a single window and is cleared when that window closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    // Data source diagnostic window.
    //
    // PURPOSE: records - independently of the charts and the UI - the raw
    // min / max / range the device actually produces for each channel, so
    // numbers can be compared between machines instead of guessed.
    //
    // HOW TO USE: open it, start an exam (or Demo mode), create real bumps
    // on pulse / chest / sweat, then click "Copy" and paste the result to
    // Claude.
    public class HidRecorderForm : Form
    {
        // only ever one of these
        private static HidRecorderForm open;

        /// <summary>
        /// Brings forward the existing window if there is one and it is not disposed; otherwise
        /// creates a new one. FormClosed clears the static field so the next call builds a fresh
        /// window.
        /// </summary>
        public static void ShowWindow(IWin32Window owner)
        {
            if (open != null && !open.IsDisposed) { open.BringToFront(); return; }
            open = new HidRecorderForm();
            open.Show();
        }

        private readonly Label lbl;
        private readonly Timer timer;
        /// <summary>
        /// Number of polygraph data entries already consumed; Sample starts reading from this
        /// position.
        /// </summary>
        private int lastIndex;
        private int count;
        /// <summary>
        /// These starting values mean "nothing seen yet", and Lo, Hi and Rng print '-' while they
        /// are unchanged. The c fields hold breathing (shown as CHEST) and the s fields hold skin
        /// (SWEAT).
        /// </summary>
        private int pMin = int.MaxValue, pMax = int.MinValue;
        private int cMin = int.MaxValue, cMax = int.MinValue;
        private int sMin = int.MaxValue, sMax = int.MinValue;
        private int pCur, cCur, sCur;
        private readonly List<int[]> buf = new List<int[]>();   // last N raw samples
        /// <summary>
        /// The oldest entry is dropped once the buffer exceeds 4000, so the full report's last-500
        /// slice always fits inside it.
        /// </summary>
        private const int BufCap = 4000;
        private HidRecorderForm()
        {
            Text = "USB Polygraph - HID Data Recorder";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            ClientSize = new Size(600, 360);
            BackColor = Color.FromArgb(16, 24, 36);
            ForeColor = Color.White;
            Font = new System.Drawing.Font("Consolas", 10f);
            // The icon is optional: a missing resource leaves the default icon, and any load error
            // is ignored.
            try
            {
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("usbpoly.ico"))
                {
                    if (s != null) Icon = new System.Drawing.Icon(s);
                }
            }
            catch { }

            lbl = new Label();
            lbl.Dock = DockStyle.Fill;
            lbl.TextAlign = ContentAlignment.TopLeft;
            lbl.Padding = new Padding(12);
            lbl.Text = "Recording... start an exam or Demo mode, create spikes on each sensor, then click Copy.";

            Panel bar = new Panel();
            bar.Dock = DockStyle.Bottom;
            bar.Height = 40;
            bar.BackColor = Color.FromArgb(22, 32, 46);
            Button copy = Mk("Copy"); copy.Dock = DockStyle.Right;
            Button clear = Mk("Clear"); clear.Dock = DockStyle.Right;
            copy.Click += delegate { Copy(); };
            clear.Click += delegate { Reset(); };
            bar.Controls.Add(copy); bar.Controls.Add(clear);

            // Adding the fill label before the bottom-docked bar lets the bar take its strip
            // first, so the label fills only the space above it.
            Controls.Add(lbl);
            Controls.Add(bar);

            // Reset runs before the timer starts, so the first tick counts only entries added
            // after the window opened.
            Reset();
            timer = new Timer();
            timer.Interval = 40;
            timer.Tick += Sample;
            timer.Start();
            // Stops polling and frees the single-window slot when the form closes.
            FormClosed += delegate
            {
                try { timer.Stop(); timer.Dispose(); } catch { }
                open = null;
            };
        }

        private static Button Mk(string t)
        {
            Button b = new Button();
            b.Text = t; b.Width = 90;
            b.FlatStyle = FlatStyle.Flat;
            b.ForeColor = Color.White;
            b.BackColor = Color.FromArgb(28, 40, 56);
            b.FlatAppearance.BorderColor = Color.FromArgb(70, 110, 130);
            return b;
        }

        private void Reset()
        {
            // Clears the counters, the buffer and the min/max values; pCur, cCur and sCur keep
            // their last values until the next sample arrives.
            count = 0; buf.Clear();
            pMin = cMin = sMin = int.MaxValue;
            pMax = cMax = sMax = int.MinValue;
            // start from where the instance already is, not from sample 0, so
            // we record what happens NOW
            lastIndex = (Form1.myPolygraph != null && Form1.myPolygraph.data != null)
                        ? Form1.myPolygraph.data.Count : 0;
        }

        // Pull new samples out of Form1.myPolygraph.data.
        private void Sample(object s, EventArgs e)
        {
            swPolyGraph pg = Form1.myPolygraph;
            // Shows a waiting message and returns while there is no polygraph object or data list;
            // lastIndex is left unchanged.
            if (pg == null || pg.data == null) { lbl.Text = "No polygraph data yet - start an exam or Demo mode."; return; }
            int total = pg.data.Count;
            // data may shrink between exams - resync rather than crash
            if (total < lastIndex) lastIndex = 0;
            // After a resync the whole shorter list is read again from its start, and the min/max
            // values from before the resync are kept.
            for (int i = lastIndex; i < total; i++)
            {
                swPolyGraphData d = pg.data[i];
                int p = d.nPulse, b = d.nBreath, k = d.nSkin;
                pCur = p; cCur = b; sCur = k;
                if (p < pMin) pMin = p; if (p > pMax) pMax = p;
                if (b < cMin) cMin = b; if (b > cMax) cMax = b;
                if (k < sMin) sMin = k; if (k > sMax) sMax = k;
                buf.Add(new int[] { p, b, k });
                if (buf.Count > BufCap) buf.RemoveAt(0);
                count++;
            }
            // Uses the count taken at the start of the tick, so entries added while this tick runs
            // are picked up on the next one.
            lastIndex = total;
            lbl.Text = Report(false);
        }

        // ---------------- report ----------------
        private string Report(bool full)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine("=== USB POLYGRAPH - HID DATA RECORDER ===");
            sb.AppendLine("when             : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("samples recorded : " + count);

            // what the app says its own range is - lets us compare machines
            swPolyGraph pg = Form1.myPolygraph;
            // The configured ranges are printed only when the polygraph exists and
            // getMinMaxSensorValues succeeds; any exception just leaves that line out.
            if (pg != null)
            {
                try
                {
                    swPolyGraphSensorRange r = pg.getMinMaxSensorValues();
                    sb.AppendLine("configured ranges: pulse [" + r.nPulseMin + ".." + r.nPulseMax
                      + "]  chest [" + r.nBreathMin + ".." + r.nBreathMax
                      + "]  sweat [" + r.nSkinMin + ".." + r.nSkinMax + "]");
                }
                catch { }
            }
            sb.AppendLine("");
            sb.AppendLine("OBSERVED THIS SESSION (raw sensor units)");
            sb.AppendLine("  PULSE  min / max / range : " + Lo(pMin) + " / " + Hi(pMax) + " / " + Rng(pMin, pMax) + "    current " + pCur);
            sb.AppendLine("  CHEST  min / max / range : " + Lo(cMin) + " / " + Hi(cMax) + " / " + Rng(cMin, cMax) + "    current " + cCur);
            sb.AppendLine("  SWEAT  min / max / range : " + Lo(sMin) + " / " + Hi(sMax) + " / " + Rng(sMin, sMax) + "    current " + sCur);

            if (full)
            {
                sb.AppendLine("");
                sb.AppendLine("RECENT RAW SAMPLES (pulse, chest, sweat) - last 500");
                // Shows at most the last 500 buffered samples, or fewer if fewer have been
                // recorded.
                int start = Math.Max(0, buf.Count - 500);
                for (int i = start; i < buf.Count; i++)
                    sb.AppendLine("  " + buf[i][0] + ", " + buf[i][1] + ", " + buf[i][2]);
            }
            else
            {
                sb.AppendLine("");
                sb.AppendLine("(Click Copy to grab this plus the last 500 raw samples.)");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lo and Hi print '-' while a starting value is still in place, and Rng needs both set;
        /// e.g. min 312 and max 845 give a range of 533.
        /// </summary>
        private static string Lo(int v) { return v == int.MaxValue ? "-" : v.ToString(); }
        private static string Hi(int v) { return v == int.MinValue ? "-" : v.ToString(); }
        private static string Rng(int lo, int hi) { return (lo == int.MaxValue || hi == int.MinValue) ? "-" : (hi - lo).ToString(); }

        private void Copy()
        {
            string text = Report(true);
            // A clipboard failure is ignored so that the file is still written, and the message
            // then leaves the clipboard out.
            bool copied = true;
            try { Clipboard.SetText(text); } catch { copied = false; }
            string path;
            try
            {
                path = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    "usbpoly_hiddata_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                System.IO.File.WriteAllText(path, text);
            }
            catch { path = "(could not write file)"; }
            MessageBox.Show(this, (copied ? "Copied to clipboard and saved to:\n" : "Saved to:\n") + path + "\n\nPaste it to Claude.", "HID Data", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
