/*
 * Runs a small always-on-top tool window whose four numeric boxes and mute box write straight into
 * PulseBeep's static tuning fields. Any box change runs Apply, which copies all four values
 * across, calls PulseBeep.Changed so running beeps rebuild on their next Update, and rewrites a
 * read-only box with the values as C# field declarations. ShowTuner keeps one instance and creates
 * a new one after the window has been closed.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    // Live sliders for pitch/length/volume/smoothing - changes apply instantly
    // to the running program, and the tuned values are shown as code to copy.
    public class PulseTuneForm : Form
    {
        /// <summary>
        /// Closing a non-modal form disposes it, which is why ShowTuner checks IsDisposed before
        /// reusing this one.
        /// </summary>
        private static PulseTuneForm inst;

        private NumericUpDown nFreq, nLen, nVol, nSmooth;
        private CheckBox cbMute;
        private TextBox tbCode;

        public static void ShowTuner(IWin32Window owner)
        {
            if (inst == null || inst.IsDisposed) inst = new PulseTuneForm();
            inst.Show();
            inst.BringToFront();
        }

        public PulseTuneForm()
        {
            Text = "Pulse Sound Tuning (temporary)";
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.StartPosition = FormStartPosition.Manual;
            this.Location = new Point(40, 80);
            this.ClientSize = new Size(448, 372);
            this.TopMost = true;
            this.ShowInTaskbar = false;

            int y = 14;
            // Each Row call lays out one label and box and moves y down 30 px; the current static
            // values seed the boxes, clamped to each range.
            nFreq = Row("Pitch (Hz)", 200, 3000, (decimal)PulseBeep.BeepFreqHz, ref y);
            nLen = Row("Length (ms)", 20, 300, (decimal)PulseBeep.BeepLenMs, ref y);
            // Volume is shown as a percent: 0.6 appears as 60, and Apply divides by 100 again.
            nVol = Row("Volume (%)", 0, 100, (decimal)Math.Round(PulseBeep.BeepVolume * 100), ref y);
            nSmooth = Row("Smoothing (ms)", 50, 1500, (decimal)PulseBeep.SmoothTauMs, ref y);

            cbMute = new CheckBox { Text = "Mute pulse sound", Location = new Point(16, y), AutoSize = true, Checked = PulseBeep.Muted };
            // Mute is written directly rather than through Apply; PulseBeep reads Muted on every
            // Update, so no rebuild is needed.
            cbMute.CheckedChanged += delegate { PulseBeep.Muted = cbMute.Checked; };
            this.Controls.Add(cbMute);
            y += 30;

            Button bTest = new Button { Text = "Test Beep", Location = new Point(16, y), Size = new Size(110, 28) };
            // Apply runs first, so the test beep uses the boxes' current values.
            bTest.Click += delegate { Apply(); PulseBeep.TestBeep(); };
            this.Controls.Add(bTest);
            y += 38;

            this.Controls.Add(new Label { Text = "Paste into UI/PulseBeep.cs, lines 24-27:", Location = new Point(16, y), AutoSize = true });
            y += 18;
            tbCode = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(16, y),
                Size = new Size(416, 96),
                Font = new Font("Consolas", 9F),
            };
            this.Controls.Add(tbCode);

            // Fills the code box with the starting values; it also calls Changed once, so running
            // beeps rebuild even if nothing is edited.
            Apply();
        }

        private NumericUpDown Row(string label, int min, int max, decimal val, ref int y)
        {
            this.Controls.Add(new Label { Text = label, Location = new Point(16, y + 3), Size = new Size(130, 18) });
            NumericUpDown n = new NumericUpDown
            {
                Location = new Point(150, y),
                Width = 90,
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, val)),
            };
            // Hooked up after Value is set, so the initial value doesn't call Apply.
            n.ValueChanged += delegate { Apply(); };
            this.Controls.Add(n);
            y += 30;
            return n;
        }

        private void Apply()
        {
            // Does nothing until the boxes exist.
            if (nFreq == null) return;
            PulseBeep.BeepFreqHz = (double)nFreq.Value;
            PulseBeep.BeepLenMs = (double)nLen.Value;
            // A box value of 60 becomes 0.6.
            PulseBeep.BeepVolume = (double)nVol.Value / 100.0;
            PulseBeep.SmoothTauMs = (double)nSmooth.Value;
            PulseBeep.Changed();
            // Invariant culture gives a dot for decimals in any locale; volume keeps two decimals
            // and the others at most one, e.g. 975 shows as 975 and volume 0.6 as 0.60.
            if (tbCode != null) tbCode.Text =
                "public static double BeepFreqHz  = " + PulseBeep.BeepFreqHz.ToString("0.#", CultureInfo.InvariantCulture) + ";\r\n" +
                "public static double BeepLenMs   = " + PulseBeep.BeepLenMs.ToString("0.#", CultureInfo.InvariantCulture) + ";\r\n" +
                "public static double BeepVolume  = " + PulseBeep.BeepVolume.ToString("0.00", CultureInfo.InvariantCulture) + ";\r\n" +
                "public static double SmoothTauMs = " + PulseBeep.SmoothTauMs.ToString("0.#", CultureInfo.InvariantCulture) + ";";
        }
    }
}
