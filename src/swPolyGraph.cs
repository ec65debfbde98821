/*
 * Turns raw HID reports from two polygraph models, or synthetic demo values, into timed pulse,
 * skin and breath samples, and also keeps poll statistics and an exam-event timeline.
 * ReceivedReadData picks a parser by nDeviceConnectedIndex. parseReport and AddDemoReading both
 * pass values through applyMovieBoost, refresh the last-value fields and, unless paused, update
 * the high/low registers and append a swPolyGraphData. RequestDataFromPolygraph sends the request
 * byte, times the call and rolls the statistics window. Two clocks are shared: the static clock
 * behind NowMs runs from type load, while activeClock runs only when unpaused, so tActive leaves
 * out paused spans.
 */
using Pelrerio.Libs;
using System;
using System.Diagnostics;
using System.Text;

namespace USBPolygraph2
{
    /// <summary>
    /// Polygraph object that processes reports from the polygraph 
    /// </summary>
    public class swPolyGraph : swUSB
    {
        /// <summary>
        /// The numeric values index maxSensorValues and are compared with nDeviceConnectedIndex;
        /// MAX_DEVICES is the count of models and is used as the upper bound in the range lookups.
        /// </summary>
        public enum USBPolyGraphDevices
        {
            MILITARY_EDITION,
            ORIGINAL_POLICE_EDITION,
            MAX_DEVICES
        }

        /// <summary>
        /// Hex ID strings handed to swUSBDevice in Init, where this pair is registered first.
        /// </summary>
        public const string MilitaryEdition_sVendorID = "1A86";
        public const string MilitaryEdition_sProductID = "E6E0";
        public const string USBPolygraphOrig_sVendorID = "1130";
        public const string USBPolygraphOrig_sProductID = "0701";
        public const bool bNewPolygraph2019 = false;

        // these data are used to scale the amplitude values to get the percent sensor change
        public swPolyGraphSensorRange[] maxSensorValues = new swPolyGraphSensorRange[] { new swPolyGraphSensorRange(0, 250, 143, 3004, 1899, 3402),
            new swPolyGraphSensorRange(0, 250, 0, 5000, 0 ,422) };
        /// <summary>
        /// Running extremes: ClearPolygraphData sets highs to int.MinValue and lows to
        /// int.MaxValue, so the first recorded sample sets both; paused samples never touch them.
        /// </summary>
        public int nPulseHigh, nPulseLow;
        public int nSkinHigh, nSkinLow;
        public int nBreathHigh, nBreathLow;
        /// <summary>
        /// The last* values are written for every incoming sample, paused or not; lastIndex is set
        /// to data.Count after an append, one past the newest index.
        /// </summary>
        public int lastPulse, lastSkin, lastBreath, lastPulse1 = -1, lastIndex = -1;
        /// <summary>
        /// initBaselineRegisters sets averages, count and bias to 0, highs to -1 and lows to
        /// int.MaxValue.
        /// </summary>
        public int bl_pulse_avg, bl_pulse_high, bl_pulse_low;
        public int bl_breath_avg, bl_breath_high, bl_breath_low;
        public int bl_skin_avg, bl_skin_high, bl_skin_low;
        public int bl_count, bl_bias;
        public bool bl_set;
        public int count;

        // Action values we send to the Polygraph are stored here

        public const byte Action_RequestPolygraphData=31;  //0x1f
        const byte Action_Fire = 10;  // 0x0a
        const byte Action_LaserToggle = 11; // 0x0b
        const byte Action_Left = 12; // 0x0c
        const byte Action_Right = 13; // 0x0d
        const byte Action_Up = 14; // 0x0e
        const byte Action_Down = 15; // 0x0f
        const byte Action_ReleaseLaser = 20; // 0x14
        const byte Action_ReleaseLeft = 20; // 0x14
        const byte Action_ReleaseRight = 20; // 0x14
        const byte Action_ReleaseUp = 20; // 0x14
        const byte Action_ReleaseDown = 20; // 0x14
        private bool pauseFlag;
        /// <summary>
        /// Stops activeClock while paused and restarts it on resume, so tActive keeps counting only
        /// recording time.
        /// </summary>
        public bool bPause
        {
            get { return pauseFlag; }
            set
            {
                pauseFlag = value;
                if (value) activeClock.Stop(); else activeClock.Start();
            }
        }

        private readonly Stopwatch activeClock = new Stopwatch();
        /// <summary>
        /// TestNowOverride, when 0 or more, replaces the active clock for every instance.
        /// </summary>
        public double ActiveNowMs()
        {
            if (TestNowOverride >= 0) return TestNowOverride;
            return activeClock.Elapsed.TotalMilliseconds;
        }
        /// <summary>
        /// Exponential mean with weight 0.03 per sample; it stays NaN until the first sample seeds
        /// it with that breath value.
        /// </summary>
        private double breathMean = double.NaN;  // slow running mean of breath, the centre for scaling its swing
        /// <summary>
        /// -1 means no boosted sample yet, so the first easing step assumes a 100 ms gap.
        /// </summary>
        private long lastMovieMs = -1;           // clock state for the boost smoother

        public double MovieBoost => movieBoost;  // current eased intensity (for the dev overlay)
        public bool StressBoostUsed { get; private set; }  // true once the examiner has nudged the stress boost at least once

        /// <summary>
        /// Clamps the target to -1..+1; for example 0.9 + 0.3 gives 1.0, not 1.2.
        /// </summary>
        public void StepMovieBoost(double delta)
        {
            MovieBoostTarget = Math.Max(-1.0, Math.Min(1.0, MovieBoostTarget + delta));
            StressBoostUsed = true;
        }

        /// <summary>
        /// Only a nonzero target sets StressBoostUsed; passing 0 leaves the flag as it was, and
        /// ResetStressBoost clears it.
        /// </summary>
        public void SetStressTarget(double target)
        {
            MovieBoostTarget = Math.Max(-1.0, Math.Min(1.0, target));
            if (target != 0) StressBoostUsed = true;
        }

        /// <summary>
        /// Zeroes the current intensity as well as the target, so the traces drop back at once
        /// instead of easing down.
        /// </summary>
        public void ResetStressBoost()
        {
            MovieBoostTarget = 0;
            movieBoost = 0;
            StressBoostUsed = false;
        }

        /// <summary>
        /// Current boost intensity, eased towards MovieBoostTarget on every sample.
        /// </summary>
        double movieBoost = 0;

        /// <summary>
        /// Runs on every real and demo sample, before the pause check. It first eases movieBoost
        /// towards MovieBoostTarget by elapsed time, then shifts pulse, scales breath around its
        /// mean and lowers skin, all in place.
        /// </summary>
        private void applyMovieBoost(ref int pulse, ref int skin, ref int breath)
        {
            {
                long now = NowMs();
                // The gap is clamped to 0..1000 ms, so a long stall moves the boost at most one
                // second's worth.
                double dt = lastMovieMs < 0 ? 100 : System.Math.Max(0, System.Math.Min(1000, now - lastMovieMs));
                lastMovieMs = now;

                const double riseMs = 500;   // approach the new level
                const double settleMs = 190; // glide back to rest
                // The faster 190 ms constant applies only when the target is smaller in size than
                // the current value, i.e. on the way back to rest. Example: dt 100, tau 500 gives
                // a step of 1 - e^-0.2, about 0.18, so going from 0 towards 1 reaches about 0.18
                // after one sample.
                double tau = System.Math.Abs(MovieBoostTarget) < System.Math.Abs(movieBoost) ? settleMs : riseMs;
                movieBoost += (MovieBoostTarget - movieBoost) * (1 - System.Math.Exp(-dt / tau));
            }

            // Updated before the early return so the mean keeps tracking breath while no boost is
            // applied.
            breathMean = double.IsNaN(breathMean) ? breath : breathMean + (breath - breathMean) * 0.03;
            // Below 0.001 the values pass through unchanged.
            if (System.Math.Abs(movieBoost) < 0.001)
                return;

            // breath: a positive boost widens the swing around its running mean,
            // a negative boost narrows it.
            double breathGain = movieBoost >= 0 ? 1 + 1.6 * movieBoost : 1 + 0.7 * movieBoost;
            // Gain runs from 0.3 at -1 to 2.6 at +1. Example: mean 2650, breath 3000, boost 0.5
            // gives gain 1.8 and breath 2650 + 350 * 1.8 = 3280.
            breath = (int)System.Math.Round(breathMean + (breath - breathMean) * breathGain);

            // If the sensor is off, the values are 0 even when the boost is pushing,
            // so fall back to an at-rest level before scaling.
            int pulseBase = pulse;
            // The 72 fallback applies only when the boost is above 0.02 in size; otherwise a zero
            // pulse stays zero and is left alone by the next step.
            if (pulseBase <= 0 && System.Math.Abs(movieBoost) > 0.02) pulseBase = 72;
            // Example: pulse 80 and boost 0.5 give 104; pulse 70 and boost -1 give 22, which the
            // clamp raises to 40.
            if (pulseBase > 0)
            {
                // Offset of up to +-48 at the extremes, clamped to 40..195.
                pulse = System.Math.Max(40, System.Math.Min(195, (int)System.Math.Round(pulseBase + 48 * movieBoost)));
            }

            {
                // The skin shift is proportional to the device's skin range, at least 1. With a
                // range of 1000 and boost 0.5, skin drops by 175; a negative boost raises it.
                var r = this.getMinMaxSensorValues();
                double skinRange = System.Math.Max(1, r.nSkinMax - r.nSkinMin);
                skin = (int)System.Math.Round(skin - movieBoost * 0.35 * skinRange);
            }
        }

        /// <summary>Default read-tick intervals in ms per instrument.</summary>
        public const int DefaultPollMs_Military = 10, DefaultPollMs_Police = 5;
        /// <summary>
        /// Ordered slowest to fastest in ms; StepPollRate moves along this order and PollIntervalMs
        /// accepts only these values.
        /// </summary>
        public static readonly int[] PollRates = { 500, 250, 200, 100, 50, 25, 10, 5 };

        /// <summary>Request/report rates (/s) and stale-sample share (%) for the dev readout.</summary>
        public class PollStats
        {
            /// <summary>
            /// Plain counters are totals since the last ResetStats; the Window counters are zeroed
            /// by rollStatsWindow once at least 2 s have passed, and the per-second and percent
            /// fields are taken from the window they close.
            /// </summary>
            public long Requests, Reports, Duplicates;
            /// <summary>
            /// UsbAvgMs is a 0.9/0.1 moving average of the send-call time; UsbMaxMs is a peak that
            /// rollStatsWindow halves on each roll.
            /// </summary>
            public double UsbAvgMs, UsbMaxMs;
            public long WindowStartMs, WindowRequests, WindowReports, WindowDuplicates;
            public double RequestsPerSec, ReportsPerSec, DuplicatePct, MissedPct;
        }
        public PollStats stats = new PollStats();
        /// <summary>
        /// Start at -1 so the first report after construction is not counted as a duplicate.
        /// </summary>
        private int prevPulseRaw = -1, prevSkinRaw = -1, prevBreathRaw = -1;

        // Per-device poll-rate setting looked up from the loaded instrument.
        private static string pollKey()
        {
            // Any nonzero device index chooses the Police key; with no polygraph object the
            // Military key is used.
            var p = Form1.myPolygraph;
            return (p != null && p.nDeviceConnectedIndex != 0) ? "PollIntervalMs_Police" : "PollIntervalMs_Military";
        }

        /// <summary>The active instrument's read-tick interval (nearest PollRates step).</summary>
        public static int PollIntervalMs
        {
            get
            {
                string key = pollKey();
                // The default comes from the key's suffix, so each model falls back to its own
                // rate.
                int def = key.EndsWith("Military") ? DefaultPollMs_Military : DefaultPollMs_Police;
                // An unparsable stored value falls back to the default.
                if (!int.TryParse(swSettings.Get(key, def.ToString()), out int v)) return def;
                if (Array.IndexOf(PollRates, v) < 0) return def; // reject values that are not a PollRates step
                return v;
            }
            // Stores any value; a value that is not a PollRates step is rejected on the next read
            // and the default is returned.
            set { swSettings.Set(pollKey(), value.ToString()); }
        }

        /// <summary>Steps the poll rate along PollRates (dir -1 slower, +1 faster).</summary>
        public static int StepPollRate(int dir)
        {
            // Example: at 10 ms (index 6), dir +1 gives 5 ms; a further +1 stays at 5 because the
            // index is clamped to the table ends.
            int i = Array.IndexOf(PollRates, PollIntervalMs);
            if (i < 0) i = 0;
            i = Math.Max(0, Math.Min(PollRates.Length - 1, i + dir));
            PollIntervalMs = PollRates[i];
            return PollIntervalMs;
        }

        /// <summary>
        /// Replaces the whole stats object and starts the window now, so the first roll happens a
        /// full 2 s later.
        /// </summary>
        public void ResetStats()
        {
            stats = new PollStats();
            stats.WindowStartMs = NowMs();
        }

        /// <summary>Rolls the per-~2 s window counters into the per-second rates.</summary>
        private void rollStatsWindow()
        {
            // A window start of 0 counts as unset and is started at the current time.
            long now = NowMs();
            if (stats.WindowStartMs == 0) stats.WindowStartMs = now;
            double secs = (now - stats.WindowStartMs) / 1000.0;
            if (secs < 2.0) return;
            // Example: a 2.5 s window with 50 requests, 45 reports and 5 duplicates gives 20/s,
            // 18/s, 11.1 % duplicates and 10 % missed.
            stats.RequestsPerSec = stats.WindowRequests / secs;
            stats.ReportsPerSec = stats.WindowReports / secs;
            stats.DuplicatePct = stats.WindowReports > 0 ? 100.0 * stats.WindowDuplicates / stats.WindowReports : 0;
            // Missed share is floored at 0 when reports outnumber requests.
            stats.MissedPct = stats.WindowRequests > 0
                ? 100.0 * Math.Max(0, stats.WindowRequests - stats.WindowReports) / stats.WindowRequests : 0;
            stats.WindowRequests = stats.WindowReports = stats.WindowDuplicates = 0;
            stats.WindowStartMs = now;
            stats.UsbMaxMs *= 0.5; // let the worst-spot value decay over ~2 s so old spikes don't stick
        }

        /// <summary>Non-blocking tick for "now" (ms since the clock was started).</summary>
        public static long NowMs() { return clock.ElapsedMilliseconds; }


        /// <summary>When ANY signal was last fed in (demo or real USB), in NowMs().</summary>
        public long lastReadMs = -1;
        /// <summary>Time of the last recorded sample, in NowMs().</summary>
        public long lastSampleMs = -1;
        /// <summary>Moving average of the interval between recorded samples.</summary>
        public double sampleIntervalMs = 500;
        /// <summary>Captured exam timeline (questions, answers, match events).</summary>
        public System.Collections.Generic.List<swExamEvent> events = new System.Collections.Generic.List<swExamEvent>();

        /// <summary>
        /// A signal is "live" if the demo is running or the instrument is connected
        /// and has sent data within the last 3 seconds.
        /// </summary>
        public bool isSignalLive()
        {
            // Demo mode skips the connection check. Example: last read at 10000 ms counts as live
            // at 12500 but not at 13000.
            if (!Form1.bDemoMode && !isUSBConnected()) return false;
            if (lastReadMs < 0) return false;
            return NowMs() - lastReadMs < 3000;
        }

        /// <summary>Skin reading as a percent of the device range, inverted (0 = max, 100 = min).</summary>
        public float GetSkinPercent(int rawSkin)
        {
            // Clamped to the device's skin range and inverted. Example: min 1000, max 3000, raw
            // 1500 gives v 500 of 2000, so 75.
            var r = getMinMaxSensorValues();
            int range = r.nSkinMax - r.nSkinMin;
            if (range <= 0) return 0f;
            int v = rawSkin - r.nSkinMin;
            if (v < 0) v = 0;
            else if (v > range) v = range;
            return 100f - 100f * v / range;
        }

        /// <summary>Breath reading as a percent of the device range.</summary>
        public float GetBreathPercent(int rawBreath)
        {
            var r = getMinMaxSensorValues();
            // The Military Edition scales breath between its min and max; the other model scales
            // from 0 to nBreathMax and ignores the minimum.
            if (nDeviceConnectedIndex == (int)USBPolyGraphDevices.MILITARY_EDITION)
            {
                int range = r.nBreathMax - r.nBreathMin;
                if (range <= 0) return 0f;
                int v = rawBreath - r.nBreathMin;
                if (v < 0) v = 0;
                else if (v > range) v = range;
                return 100f * v / range;
            }
            if (r.nBreathMax <= 0) return 0f;
            // Example: nBreathMax 400 and raw 500 clamp to 400, giving 100.
            int clamped = Math.Min(Math.Max(rawBreath, 0), r.nBreathMax);
            return 100f * clamped / r.nBreathMax;
        }

        /// <summary>Pulse text for the readout; hasBpm is set when the text is a bpm value.</summary>
        public string GetPulseText(int pulse, out bool hasBpm)
        {
            var r = getMinMaxSensorValues();
            hasBpm = false;
            // Only the Military Edition returns a number: pulses from 1 to nPulseMax are shown as
            // bpm, anything else as "---".
            if (nDeviceConnectedIndex == (int)USBPolyGraphDevices.MILITARY_EDITION)
            {
                if (pulse <= 0 || pulse > r.nPulseMax) return "---";
                hasBpm = true;
                return pulse.ToString();
            }
            // The other model returns one of three fixed codes and never a number, so hasBpm stays
            // false.
            if (pulse > r.nPulseMax) return "--";
            if (pulse < 55 || pulse > 148) return "-+";
            return "++";
        }


        // demo-mode event injection state
        private long nextDemoBuzzMs = 0, nextDemoBodyMs = 0;
        /// <summary>Feeds one synthetic sample, plus occasional timeline events, in demo mode.</summary>
        public void AddDemoReading()
        {
            // Marks the signal as read so isSignalLive reports demo data as live.
            lastReadMs = NowMs();
            double t = NowMs() / 1000.0;
            // Slow sine waves with small noise: pulse about 88 ± 20, breath 2650 ± 650, skin 1600
            // ± 900 with a faster ± 180 ripple.
            int pulse = (int)Math.Round(88 + 20 * Math.Sin(t * 0.5) + (Form1.rand.NextDouble() - 0.5) * 2);
            int breath = (int)Math.Round(2650 + 650 * Math.Sin(t * 0.45) + (Form1.rand.NextDouble() - 0.5) * 70);
            int skin = (int)Math.Round(1600 + 900 * Math.Sin(t * 0.18) + 180 * Math.Sin(t * 0.9) + (Form1.rand.NextDouble() - 0.5) * 60);

            // Boosted before the pause check, the same as real reports, so readouts show the boost
            // while paused.
            applyMovieBoost(ref pulse, ref skin, ref breath);


            lastPulse = pulse; lastSkin = skin; lastBreath = breath;
            // Paused samples refresh the last-value fields only; nothing is recorded and no demo
            // events fire.
            if (bPause) { bCanSendCommand = true; return; }
            if (pulse > nPulseHigh) nPulseHigh = pulse;
            if (pulse < nPulseLow) nPulseLow = pulse;
            if (skin > nSkinHigh) nSkinHigh = skin;
            if (skin < nSkinLow) nSkinLow = skin;
            if (breath > nBreathHigh) nBreathHigh = breath;
            if (breath < nBreathLow) nBreathLow = breath;
            long now = NowMs();

            // track the actual interval between samples as a moving average
            if (lastSampleMs >= 0)
            {
                double gap = now - lastSampleMs;
                // Gaps of 20 ms or less or 3000 ms or more are ignored. Example: average 500 and
                // gap 100 give 500 * 0.8 + 100 * 0.2 = 420.
                if (gap > 20 && gap < 3000)
                    sampleIntervalMs = sampleIntervalMs * 0.8 + gap * 0.2;
            }
            lastSampleMs = now;

            // The fourth argument alternates -1 and 1 with the parity of the sample count.
            swPolyGraphData newd = new swPolyGraphData(pulse, skin, breath, (data.Count & 1) == 0 ? -1 : 1, "");
            newd.tActive = ActiveNowMs();
            newd.movieBoost = (float)movieBoost;
            data.Add(newd);
            lastIndex = data.Count;

            // Demo-mode body language / buzz injection
            now = NowMs();
            // A zero time means not yet scheduled: the first body event comes 3 to 8 s out and the
            // first buzz 5 to 12 s out; later ones recur every 4 to 10 s and 6 to 14 s.
            if (nextDemoBodyMs == 0) nextDemoBodyMs = now + 3000 + (long)(Form1.rand.NextDouble() * 5000);
            if (nextDemoBuzzMs == 0) nextDemoBuzzMs = now + 5000 + (long)(Form1.rand.NextDouble() * 7000);
            if (now >= nextDemoBodyMs)
            {
                AddEvent(swExamEventType.BadBodyLanguage, -1);
                nextDemoBodyMs = now + 4000 + (long)(Form1.rand.NextDouble() * 6000);
            }
            if (now >= nextDemoBuzzMs)
            {
                AddEvent(swExamEventType.Buzzer, -1);
                nextDemoBuzzMs = now + 6000 + (long)(Form1.rand.NextDouble() * 8000);
            }
            bCanSendCommand = true;
        }

        public void Open() { }
        public void Close() { }

        /// <summary>Records an exam landmark at the current sample index/time.</summary>
        public swExamEvent AddEvent(swExamEventType type, int questionIndex)
        {
            // Anchored to the newest sample's index, or 0 while no samples exist.
            var ev = new swExamEvent(type, Math.Max(0, data.Count - 1), questionIndex);
            events.Add(ev);
            return ev;
        }
        public void Init(IntPtr formHandle)
        {
            // Registers both models with the base class and only then sets the 64-byte read
            // buffer.
            System.Collections.Generic.List<swUSBDevice> device_list = new System.Collections.Generic.List<swUSBDevice>();
            device_list.Add(new swUSBDevice("USB Polygraph", MilitaryEdition_sVendorID, MilitaryEdition_sProductID));
            device_list.Add(new swUSBDevice("USB Polygraph Original", USBPolygraphOrig_sVendorID, USBPolygraphOrig_sProductID));
            base.Init(formHandle, device_list,USBFLAGS0.ReadAfterWrite);
            
            SetReadBufferSize(64);
        }
        public int getConnectedDeviceTypeSafe()
        {
            // Any index at or past MAX_DEVICES maps to the Military Edition.
            int nDevice = this.nDeviceConnectedIndex;
            if (nDevice >= (int)USBPolyGraphDevices.MAX_DEVICES)
                nDevice = (int)USBPolyGraphDevices.MILITARY_EDITION;
            return nDevice;
        }

        public swPolyGraphSensorRange getMinMaxSensorValues()
        {
            // Uses the same mapping as getConnectedDeviceTypeSafe before indexing maxSensorValues.
            int nDevice = this.nDeviceConnectedIndex;
            if (nDevice >= (int)USBPolyGraphDevices.MAX_DEVICES)
                nDevice = (int)USBPolyGraphDevices.MILITARY_EDITION;
            return maxSensorValues[nDevice];
        }

        /// <summary>
        /// Parses a raw HID report. Each channel is stored low byte first; the Military
        /// Edition's channels start one byte later (offset 1) than the Original's (offset 0),
        /// and the Original stores pulse as a count that is converted to bpm.
        /// byteAt reads out-of-range indices as 0 rather than throwing, so a truncated
        /// report can't fault the USB thread.
        /// </summary>
        private void parseReport(byte[] pdata, int offset, bool convertPulse)
        {
            // Set before the pause check, so paused reports still keep the signal live.
            lastReadMs = NowMs();
            // When capture is on, every byte of the report is dumped in hex into lastPData;
            // otherwise it is cleared.
            if (bCaptureDebugText)
            {
                System.Text.StringBuilder sb = new StringBuilder();
                sb.Append("\r\n"); sb.Append("Received Data Length = " + pdata.Length + "\r\n");
                for (int i = 0; i < pdata.Length; ++i)
                {
                    sb.Append("[");
                    sb.Append(i);
                    sb.Append("] = ");
                    sb.Append(pdata[i].ToString("x"));
                    sb.Append("\r\n");
                }
                lastPData = sb.ToString();
            }
            else
                lastPData = "";
            // Little-endian 16-bit read. On the Original, bytes 0x58, 0x1B give 7000, and 644357 /
            // 7000 gives 92 by integer division; a zero count is left at 0, which keeps the
            // division from running.
            int pulse = byteAt(pdata, 2 + offset) + (byteAt(pdata, 3 + offset) << 8);
            if (convertPulse && pulse != 0)
                pulse = 644357 / pulse;
            int skin = byteAt(pdata, 4 + offset) + (byteAt(pdata, 5 + offset) << 8);
            int breath = byteAt(pdata, 6 + offset) + (byteAt(pdata, 7 + offset) << 8);
            int skinRaw = skin, breathRaw = breath;   // as sent, for the duplicate check below

            applyMovieBoost(ref pulse, ref skin, ref breath);

            // A report is a duplicate when it matches the previous one on the unconverted pulse
            // count and on skin and breath as the device sent them, before applyMovieBoost.
            int pulseRaw = byteAt(pdata, 2 + offset) + (byteAt(pdata, 3 + offset) << 8);
            // Counted before the pause check, so the statistics include paused reports.
            stats.Reports++; stats.WindowReports++;
            if (pulseRaw == prevPulseRaw && skinRaw == prevSkinRaw && breathRaw == prevBreathRaw)
            { stats.Duplicates++; stats.WindowDuplicates++; }
            prevPulseRaw = pulseRaw; prevSkinRaw = skinRaw; prevBreathRaw = breathRaw;

            lastPulse = pulse; lastSkin = skin; lastBreath = breath;
            if (bPause) { bCanSendCommand = true; return; }

            if (pulse > nPulseHigh)
                nPulseHigh = pulse;
            if (pulse < nPulseLow)
                nPulseLow = pulse;
            if (skin > nSkinHigh)
                nSkinHigh = skin;
            if (skin < nSkinLow)
                nSkinLow = skin;
            if (breath > nBreathHigh)
                nBreathHigh = breath;
            if (breath < nBreathLow)
                nBreathLow = breath;
            long now = NowMs();
            // track the actual interval between samples as a moving average
            if (lastSampleMs >= 0)
            {
                double gap = now - lastSampleMs;
                if (gap > 20 && gap < 3000)
                    sampleIntervalMs = sampleIntervalMs * 0.8 + gap * 0.2;
            }
            lastSampleMs = now;

            // Recorded exactly as in AddDemoReading, with active time and the current boost
            // stamped on the sample.
            var newPoint = new swPolyGraphData(pulse, skin, breath, (data.Count & 1) == 0 ? -1 : 1, "");
            newPoint.tActive = ActiveNowMs();
            newPoint.movieBoost = (float)movieBoost;
            data.Add(newPoint);
            lastIndex = data.Count;
            bCanSendCommand = true;
        }

        /// <summary>Index of the last sample at or before active-time t, or -1 if none.</summary>
        public int IndexAtOrBefore(double t)
        {
            // Binary search that relies on tActive never decreasing along data. Example: times 0,
            // 100, 200 and t 150 give 1; t -5 gives -1.
            int lo = 0, hi = data.Count - 1, ans = -1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                if (data[mid].tActive <= t) { ans = mid; lo = mid + 1; } else hi = mid - 1;
            }
            return ans;
        }

        /// <summary>Active time for a fractional sample index.</summary>
        public double TimeOfIndex(double idx)
        {
            // Clamps to the first and last sample and interpolates linearly in between. Example:
            // idx 1.25 between 100 and 200 gives 125.
            int n = data.Count;
            if (n == 0) return 0;
            if (idx <= 0) return data[0].tActive;
            if (idx >= n - 1) return data[n - 1].tActive;
            int lo = (int)Math.Floor(idx);
            double f = idx - lo;
            return data[lo].tActive + (data[lo + 1].tActive - data[lo].tActive) * f;
        }
        public void ReceivedReadData_USBPolygraph_Original(int nDeviceListIndex, byte[] pdata)
        {
            parseReport(pdata, 0, true);
        }
        public void ReceivedReadData_USBPolygraph_MilitaryEdition(int nDeviceListIndex, byte[] pdata)
        {
            parseReport(pdata, 1, false);
        }

        /// <summary>Safe byte read - out-of-range indices read as 0 (fail-safe on the USB thread).</summary>
        private static int byteAt(byte[] d, int i) { return (d != null && i >= 0 && i < d.Length) ? d[i] : 0; }
        public override void ReceivedReadData(int nDeviceListIndex, byte[] pdata)
        {
             // Any index other than the Military Edition, including out-of-range ones, goes to the
             // Original parser.
             switch (nDeviceConnectedIndex)
             {
                case (int)USBPolyGraphDevices.MILITARY_EDITION:
                     ReceivedReadData_USBPolygraph_MilitaryEdition(nDeviceListIndex, pdata);
                     break;
                default:
                    ReceivedReadData_USBPolygraph_Original(nDeviceListIndex, pdata);
                    break;
             }
        }

        public void RequestDataFromPolygraph()
        {
            // Time the HID handoff on the Stopwatch's own scale - Environment.TickCount
            // is too coarse for short calls
            long t0 = Stopwatch.GetTimestamp();
            sendToyCommandToDevice(Action_RequestPolygraphData); // Get Data
            // Converts Stopwatch ticks to milliseconds.
            double usbMs = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            // Only counted while connected, so demo-mode calls do not feed the statistics.
            if (isUSBConnected()) // only real USB round-trips
            {
                stats.Requests++; stats.WindowRequests++;
                // The first request seeds the average. Example: average 2.0 and a 4.0 ms call give
                // 2.2.
                stats.UsbAvgMs = stats.Requests == 1 ? usbMs : stats.UsbAvgMs * 0.9 + usbMs * 0.1;
                if (usbMs > stats.UsbMaxMs) stats.UsbMaxMs = usbMs;
            }
            // Rolled on every request, connected or not.
            rollStatsWindow();
        }

        /// <summary>
        /// -1 disables the override; the value is static and applies to every instance.
        /// </summary>
        internal static double TestNowOverride = -1;
        /// <summary>
        /// Starts when the type is initialized, so NowMs counts from then for all instances.
        /// </summary>
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>
        /// Target boost intensity, -1..+1. Positive raises the pulse, widens the breath swing
        /// and lowers skin; negative does the opposite; 0 applies no boost.
        /// </summary>
        public double MovieBoostTarget = 0;

        public bool bTestComplete;
        public int nCountToView;
        /// <summary>
        /// Recorded samples in arrival order; IndexAtOrBefore, TimeOfIndex and AddEvent all read
        /// it.
        /// </summary>
        public swObjectList<swPolyGraphData> data;
        /// <summary>
        /// Holds the hex dump of the last report, or an empty string when capture is off.
        /// </summary>
        public string lastPData;

        public bool bCaptureDebugText;

        /// <summary>
        /// data must exist before ClearPolygraphData clears it. The clear starts activeClock,
        /// because pauseFlag is still false, and setting bPause then stops it, so nothing is
        /// recorded until StartNewPolygraphExam.
        /// </summary>
        public swPolyGraph()
        {
            data = new swObjectList<swPolyGraphData>();
            ClearPolygraphData();
            bPause = true;
        }
        public void BaseLinesSet(bool val)
        {
            bl_set = val;
        }
        /// <summary>
        /// Appends 40 fixed points directly: no tActive, no pause check and no high/low update.
        /// </summary>
        public void addTestData()
        {
            for(int i = 0; i < 20; ++i)
            {
                data.Add(new swPolyGraphData(i, i + 5, i + 20, 1, ""));
            }
            for (int i = 0; i < 20; ++i)
            {
                data.Add(new swPolyGraphData(i + 2, 20 - i, i, 1, ""));
            }
        }
        // Clear out old data and start a new polygraph
        public void StartNewPolygraphExam()
        {
            // Clearing while paused resets activeClock and leaves it stopped; unpausing then
            // starts it, so the first sample's tActive is near 0.
            ClearPolygraphData();
            USBPolygraph2.UI.FaceSessionLog.Reset();
            bPause = false;
        }
        public void TestComplete()
        {
            bTestComplete = true;
            // The last valid index, or -1 when no samples were recorded.
            nCountToView = data.Count - 1;
            StopPolygraphExam();
        }
        public void StopPolygraphExam()
        {
            bPause = true;
        }

        public void initBaselineRegisters()
        {
            bl_pulse_avg = 0; bl_pulse_high = -1; bl_pulse_low = int.MaxValue;
            bl_breath_avg = 0; bl_breath_high = -1; bl_breath_low = int.MaxValue;
            bl_skin_avg = 0; bl_skin_high = -1; bl_skin_low = int.MaxValue;
            bl_count = 0;
            bl_bias = 0;
            BaseLinesSet(false);
        }
        public void ClearPolygraphData()
        {
            // Sentinels so the first recorded sample replaces every high and low.
            nPulseHigh = int.MinValue;
            nPulseLow = int.MaxValue;
            nSkinHigh = int.MinValue;
            nSkinLow = int.MaxValue;
            nBreathHigh = int.MinValue;
            nBreathLow = int.MaxValue;
            bTestComplete = false;
            nCountToView = -1;
            initBaselineRegisters();
            data.Clear();
            // reset the active-time clock
            activeClock.Reset();
            // The clock restarts at once only when not paused; otherwise the bPause setter starts
            // it later.
            if (!pauseFlag) activeClock.Start();
            if (events != null) events.Clear();
            // The first sample after a clear does not feed the interval average; sampleIntervalMs
            // keeps its previous value.
            lastSampleMs = -1;
        }
        public enum USBSensors
        {
            /// <summary>
            /// Values are distinct bits, so sensors can be combined with bitwise OR.
            /// </summary>
            None = 0,
            Pulse = 1,
            Skin = 2,
            Breath = 4
        }
    }
}
