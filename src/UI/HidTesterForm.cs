/*
 * Captures the same number of device reports through two USB paths in turn, first the swUSB-based
 * OldCapture subclass and then HidLink, sending one command byte per request with a short pause
 * between requests. Run drives both captures, then passes each list of raw reports through Decode,
 * which Ranges and Dump share, to print per-channel min/max/avg and the first reports in hex with
 * their decoded values. The device index each path matched picks the byte offset and whether pulse
 * is converted from a period, so both captures are decoded by the same rule. The finished text is
 * kept in the report field, which Save writes out once a run has completed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    // HID A/B TESTER
    // Runs the OLD driver (swUSB) and the NEW HidSharp layer (HidLink)
    // one after the other in the same process, sending the SAME
    // "please send a report" command to both, then shows both sets of
    // reports side by side with their decoded channel values.
    //
    // USE:
    //   1. Close the polygraph program (or at least stop it sending commands)
    //      so this tester is the only thing talking to the device.
    //   2. Plug in the polygraph.
    //   3. Click Run A/B capture.
    //
    //   BUILD: this tool MUST be 32-bit (x86) for the old driver to work.
    public class HidTesterForm : Form
    {
        /// <summary>
        /// Each call creates and shows a new tester window, so several can be open at once.
        /// </summary>
        public static void ShowWindow(IWin32Window owner)
        {
            HidTesterForm f = new HidTesterForm();
            f.Show();   // non-modal so the polygraph program keeps running
        }

        /// <summary>
        /// The single command byte sent on every request through both paths, so the two captures
        /// answer the same request.
        /// </summary>
        private const byte CMD = swPolyGraph.Action_RequestPolygraphData;
        private readonly NumericUpDown numCount;
        private readonly Button btnRun;
        private readonly Button btnSave;
        private readonly TextBox txtOut;
        /// <summary>
        /// Text of the last run; it stays empty until Run completes, which is why the Save button
        /// starts disabled.
        /// </summary>
        private string report = "";

        private HidTesterForm()
        {
            Text = "HID A/B Tester (old driver vs HidSharp)";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(760, 560);
            MinimumSize = new Size(520, 360);

            Panel top = new Panel();
            top.Dock = DockStyle.Top;
            top.Height = 40;

            Label l1 = new Label();
            l1.Text = "Samples:";
            l1.AutoSize = true;
            l1.Location = new Point(10, 12);

            // Number of requests sent on each path, from 10 to 5000; with a 15 ms sleep per
            // request, 100 samples take at least about 1.5 s per path.
            numCount = new NumericUpDown();
            numCount.Minimum = 10;
            numCount.Maximum = 5000;
            numCount.Value = 100;
            numCount.Location = new Point(70, 9);
            numCount.Width = 70;

            btnRun = new Button();
            btnRun.Text = "Run A/B capture";
            btnRun.Location = new Point(155, 8);
            btnRun.Width = 130;
            btnRun.Click += delegate { Run(); };

            btnSave = new Button();
            btnSave.Text = "Save report...";
            btnSave.Location = new Point(295, 8);
            btnSave.Width = 110;
            btnSave.Enabled = false;
            btnSave.Click += delegate { Save(); };

            top.Controls.Add(l1);
            top.Controls.Add(numCount);
            top.Controls.Add(btnRun);
            top.Controls.Add(btnSave);

            Controls.Add(top);

            txtOut = new TextBox();
            txtOut.Dock = DockStyle.Fill;
            txtOut.Multiline = true;
            txtOut.ReadOnly = true;
            txtOut.ScrollBars = ScrollBars.Both;
            txtOut.WordWrap = false;
            txtOut.Font = new Font("Consolas", 9F);
            Controls.Add(txtOut);
            txtOut.BringToFront();   // fill area, leaving top toolbar visible

            txtOut.Text =
                "Attach the polygraph, then click Run A/B capture.\r\n" +
                "This build must be x86 for the old driver to work.";
        }

        // devices the old driver recognises
        private List<swUSBDevice> DevList()
        {
            // List position is the device index the old driver reports. Run treats index 0 from
            // either path as the same device layout, so this order has to match the third items of
            // the HidSharp id tuples in Run.
            List<swUSBDevice> l = new List<swUSBDevice>();
            l.Add(new swUSBDevice("USB Polygraph",          "1A86", "E6E0"));
            l.Add(new swUSBDevice("USB Polygraph Original", "1130", "0701"));
            return l;
        }

        private void Run()
        {
            int n = (int)numCount.Value;
            Cursor = Cursors.WaitCursor;
            // Run is disabled before the loops because Application.DoEvents inside them dispatches
            // clicks, which could otherwise start a nested Run.
            btnRun.Enabled = false;

            StringBuilder sb = new StringBuilder();
            sb.Append("HID A/B TESTER   ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append("\r\n");
            sb.Append("samples requested: ").Append(n).Append("   command: 0x1F\r\n\r\n");

            // ---------------- OLD driver ----------------
            List<byte[]> oldSamples = new List<byte[]>();
            int oldIdx = -1;
            bool oldOk = false;
            OldCapture oc = null;
            try
            {
                // Init receives the form's window handle and the device list. Reports arrive
                // through the ReceivedReadData override rather than as return values, so the
                // number collected may differ from n.
                oc = new OldCapture();
                oc.Init(Handle, DevList(), swUSB.USBFLAGS0.ReadAfterWrite);
                oldOk = oc.isUSBConnected();
                oldIdx = oc.nDeviceConnectedIndex;
                for (int i = 0; i < n; i++)
                {
                    // Re-arms the send flag before each of the n requests.
                    oc.bCanSendCommand = true;
                    oc.sendToyCommandToDevice(CMD);
                    // The 15 ms pause spaces out requests, and DoEvents keeps the window painting
                    // during this otherwise blocking loop.
                    System.Threading.Thread.Sleep(15);
                    Application.DoEvents();
                }
                // If anything throws before here, oldSamples stays the empty list and the report
                // shows zero old reports next to the error text.
                oldSamples = oc.reports;
                oc.Close();
            }
            catch (Exception ex)
            {
                sb.Append("OLD driver error: ").Append(ex.Message).Append("\r\n");
                if (oc != null) try { oc.Close(); } catch { }
            }

            // ---------------- NEW HidSharp ----------------
            List<byte[]> newSamples = new List<byte[]>();
            int newIdx = -1;
            bool newOpen = false;
            HidLink link = null;
            try
            {
                // Each tuple is vendor id, product id and the index reported back as MatchedIndex;
                // the indices mirror the DevList order so that index 0 means the same device on
                // both paths.
                List<Tuple<int,int,int>> ids = new List<Tuple<int,int,int>>();
                ids.Add(Tuple.Create(0x1A86, 0xE6E0, 0));
                ids.Add(Tuple.Create(0x1130, 0x0701, 1));
                link = new HidLink();
                newOpen = link.Open(ids);
                newIdx = link.MatchedIndex;
                // The loop runs zero times when Open fails, and null reads are dropped, so
                // newSamples can hold fewer than n reports.
                for (int i = 0; i < n && newOpen; i++)
                {
                    byte[] rep = link.WriteThenRead(CMD);
                    if (rep != null) newSamples.Add(rep);
                    System.Threading.Thread.Sleep(15);
                    Application.DoEvents();
                }
                link.Close();
            }
            catch (Exception ex)
            {
                sb.Append("NEW driver error: ").Append(ex.Message).Append("\r\n");
                if (link != null) try { link.Close(); } catch { }
            }

            // ---------------- compare ----------------
            sb.Append("OLD driver  : connected=").Append(oldOk)
              .Append("  deviceIndex=").Append(oldIdx)
              .Append("  reports=").Append(oldSamples.Count)
              .Append("  reportLen=").Append(Len(oldSamples))
              .Append("\r\n");
            sb.Append("NEW HidSharp: opened=").Append(newOpen)
              .Append("  deviceIndex=").Append(newIdx)
              .Append("  reports=").Append(newSamples.Count)
              .Append("  reportLen=").Append(Len(newSamples))
              .Append("\r\n\r\n");

            // did the HidSharp read return any data at all?
            sb.Append(">>> HidSharp interrupt-read returned data: ")
              .Append(newSamples.Count > 0 ? "YES" : "NO")
              .Append("\r\n");
            // Separates "device opened but no read returned data" from "device not found", which
            // the opened flag printed above already shows.
            if (newOpen && newSamples.Count == 0)
                sb.Append("    (device opened but Read() got nothing - your firmware likely answers only the\r\n")
                  .Append("     control GET, not interrupt IN. We switch HidLink.ReadReport() to a control-GET path.)\r\n");
            sb.Append("\r\n");

            // Index 0 (the 1A86/E6E0 device) is decoded with one leading byte skipped and pulse
            // kept raw. Any other index, including -1 when nothing matched, is read from byte 0
            // with pulse converted from a period to bpm.
            int oldOff = (oldIdx == 0) ? 1 : 0;
            bool oldConv = (oldIdx != 0);
            int newOff = (newIdx == 0) ? 1 : 0;
            bool newConv = (newIdx != 0);

            Ranges(sb, "OLD", oldSamples, oldOff, oldConv);
            Ranges(sb, "NEW", newSamples, newOff, newConv);
            sb.Append("\r\n");

            sb.Append("first reports (hex) - OLD:\r\n");
            Dump(sb, oldSamples, 12, oldOff, oldConv);
            sb.Append("\r\nfirst reports (hex) - NEW:\r\n");
            Dump(sb, newSamples, 12, newOff, newConv);

            // Kept in a field so Save writes exactly the text that is shown.
            report = sb.ToString();
            txtOut.Text = report;
            txtOut.SelectionStart = 0;
            txtOut.ScrollToCaret();
            btnSave.Enabled = report.Length > 0;
            btnRun.Enabled = true;
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Uses the first report's length as the one printed for the whole list; returns 0 when
        /// nothing was captured.
        /// </summary>
        private static int Len(List<byte[]> r)
        {
            return (r.Count > 0 && r[0] != null) ? r[0].Length : 0;
        }

        // min/max/avg of DECODED channel values.  'off' = leading skipped byte,
        // 'conv' = pulse is a period (bpm = 644357/raw).
        private static void Ranges(StringBuilder sb, string tag, List<byte[]> reps, int off, bool conv)
        {
            // Returns early on an empty list, so the min/max starting values and the division by n
            // are never reached without data.
            if (reps.Count == 0) { sb.Append(tag).Append(" decoded: (no data)\r\n"); return; }
            // Min starts at int.MaxValue and max at int.MinValue so the first report replaces
            // both. Sums are long so thousands of 16-bit values cannot overflow. Averages use
            // integer division, e.g. a sum of 6005 over 100 reports prints 60.
            int p0 = int.MaxValue, p1 = int.MinValue, c0 = int.MaxValue, c1 = int.MinValue,
                s0 = int.MaxValue, s1 = int.MinValue; long sp = 0, sc = 0, ss = 0;
            foreach (byte[] d in reps)
            {
                int p, c, s; Decode(d, off, conv, out p, out c, out s);
                if (p < p0) p0 = p; if (p > p1) p1 = p; sp += p;
                if (c < c0) c0 = c; if (c > c1) c1 = c; sc += c;
                if (s < s0) s0 = s; if (s > s1) s1 = s; ss += s;
            }
            int n = reps.Count;
            sb.Append(tag).Append(" decoded: pulse[").Append(p0).Append("..").Append(p1).Append(" avg ").Append(sp / n)
              .Append("]  skin[").Append(c0).Append("..").Append(c1).Append(" avg ").Append(sc / n)
              .Append("]  breath[").Append(s0).Append("..").Append(s1).Append(" avg ").Append(ss / n).Append("]\r\n");
        }

        /// <summary>
        /// Prints at most max reports; p, s and b are the decoded pulse, skin and breath, in the
        /// order Decode returns them.
        /// </summary>
        private static void Dump(StringBuilder sb, List<byte[]> reps, int max, int off, bool conv)
        {
            for (int i = 0; i < reps.Count && i < max; i++)
            {
                int p, c, s; Decode(reps[i], off, conv, out p, out c, out s);
                sb.Append(i.ToString("00")).Append(": ")
                  .Append(BitConverter.ToString(reps[i]).Replace("-", " "))
                  .Append("   | p=").Append(p).Append(" s=").Append(c).Append(" b=").Append(s).Append("\r\n");
            }
        }

        /// <summary>
        /// Returns 0 for a null array or an index outside it, so a short or missing report decodes
        /// to zeros instead of throwing.
        /// </summary>
        private static int At(byte[] d, int i) { return (d != null && i >= 0 && i < d.Length) ? d[i] : 0; }

        /// <summary>
        /// Reads three little-endian 16-bit values from bytes 2-3 (pulse), 4-5 (skin) and 6-7
        /// (breath), each shifted by off. With conv, pulse is treated as a period: bytes F3 29 give
        /// 0x29F3 = 10739, and 644357 / 10739 = 60 bpm by integer division. A raw 0 is left as 0 so
        /// there is no division by zero.
        /// </summary>
        private static void Decode(byte[] d, int off, bool conv, out int pulse, out int skin, out int breath)
        {
            int b2 = At(d, 2 + off), b3 = At(d, 3 + off), h1 = At(d, 4 + off),
                h2 = At(d, 5 + off), b6 = At(d, 6 + off),  b7 = At(d, 7 + off);
            pulse = (b3 << 8) + b2;
            if (conv && pulse != 0) pulse = 644357 / pulse;
            skin   = (h2 << 8) + h1;
            breath = (b7 << 8) + b6;
        }

        // -----------------------------------------------------------------
        private void Save()
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Filter = "Text (*.txt)|*.txt|All files (*.*)|*.*";
                dlg.FileName = "hid_ab_test_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
                // Nothing is written unless the user confirms. A write error is shown in a message
                // box, and the report stays in memory for another attempt.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    try { System.IO.File.WriteAllText(dlg.FileName, report); }
                    catch (Exception ex) { MessageBox.Show(this, ex.Message); }
                }
            }
        }

        // the old driver fires ReceivedReadData; grab what it produces
        private class OldCapture : swUSB
        {
            /// <summary>
            /// Filled by the driver callback during Run's send loop and read once after the loop
            /// ends.
            /// </summary>
            public List<byte[]> reports = new List<byte[]>();
            public override void ReceivedReadData(int nDeviceListIndex, byte[] data)
            {
                // Stores a clone so the captured report cannot change if the passed array is
                // modified later; null data is skipped.
                if (data != null) reports.Add((byte[])data.Clone());
            }
        }
    }
}
