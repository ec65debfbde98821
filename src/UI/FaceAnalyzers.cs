/*
 * Turns face input into per-sample facial readings and stores them with a recorded session. Two
 * interchangeable IFaceAnalyzer producers hand out FaceSample values through Next. One synthesizes
 * readings from a stress level. The other runs a background thread that reads camera or video
 * frames, crops them to the preview zoom window, runs an ONNX landmark model and measures
 * distances between landmarks. The static log receives a sample index, score, tells and frame JPEG
 * per Record call, is cleared by Reset when recording starts, and is copied onto the SessionData
 * by Attach at save time, where per-question rollups and verdicts are computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Drawing;
using System.Drawing.Imaging;
using SkiaSharp;
using OpenCvSharp;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// Produces FaceSample values with no camera; every reading is random noise whose size or
    /// frequency grows with Stress, so the face channel can run without hardware.
    /// </summary>
    public class SimulatedFaceAnalyzer : IFaceAnalyzer, IDisposable
    {
        /// <summary>
        /// Stress is clamped to 0..1 on each Next call, so a value outside that range acts like its
        /// nearest end.
        /// </summary>
        public float Stress = 0.15f;
        /// <summary>
        /// Shares the form's Random instance instead of owning one.
        /// </summary>
        readonly Random rng = Form1.rand;
        readonly FaceDetectorTuning tun = new FaceDetectorTuning();
        readonly FaceBaseline baseline = new FaceBaseline();
        long lastBlink;
        bool started;

        public bool Available { get { return true; } }
        public string Status { get { return "Simulated"; } }
        /// <summary>
        /// Next returns null until Start has been called and again after Dispose, because both only
        /// flip this flag.
        /// </summary>
        public bool Start() { started = true; return true; }
        public FaceSample Next(long timeMs)
        {
            if (!started) return null;
            float s = Clamp01(Stress);
            var f = new FaceSample { TimeMs = timeMs, FaceFound = true };
            // Eye aspect ratio stays near 0.30 with ±0.01 jitter, and is forced down to 0.10 on a
            // blink frame.
            f.Ear = 0.30f + (float)(rng.NextDouble() - 0.5) * 0.02f;
            // The gap between blinks shrinks with stress: at the default 0.15 it is 5000 - 630 =
            // 4370 ms, at 1.0 it is 800 ms, and each check adds -400..399 ms of jitter. lastBlink
            // starts at 0, so the first blink comes once timeMs passes that gap.
            double interval = 5000f - s * 4200f;
            if (timeMs - lastBlink > interval + rng.Next(-400, 400)) { f.Blink = true; f.Ear = 0.10f; lastBlink = timeMs; }
            f.GazeAway = Clamp01(0.05f + s * 0.50f * (float)rng.NextDouble());
            // Head angles are uniform around zero with a total width that grows with stress; at
            // 0.15 yaw spans 6 + 4.5 = 10.5, so ±5.25, while roll width stays fixed at 4.
            f.HeadYaw = (float)(rng.NextDouble() - 0.5) * (6 + s * 30);
            f.HeadPitch = (float)(rng.NextDouble() - 0.5) * (5 + s * 24);
            f.HeadRoll = (float)(rng.NextDouble() - 0.5) * 4;
            f.BrowRaise = Spike(s, 0.5f); f.BrowLower = Spike(s, 0.3f); f.LipCornerPull = Spike(s, 0.4f);
            f.LipPress = Spike(s, 0.5f); f.NoseWrinkle = Spike(s, 0.25f); f.MouthOpen = Spike(s * 0.3f, 0.2f);
            f.SmirkAsym = Spike(s, 0.3f); f.EyeWiden = Spike(s, 0.35f);
            // The baseline only learns the real reading when stress is below 0.2; otherwise it is
            // given a fixed calm sample (Ear 0.30, GazeAway 0.05), so a stressed simulation does
            // not shift what counts as normal.
            baseline.Observe(s < 0.2f ? f : new FaceSample { FaceFound = true, Ear = 0.30f, GazeAway = 0.05f });
            return f;
        }
        /// <summary>
        /// Returns a low background value in 0..0.15 most of the time, and a spike near 0.5 +
        /// stress/2 (±0.15, clamped) with probability chance × (0.15 + stress). With chance 0.5 and
        /// stress 0.15 that is 0.5 × 0.30 = 15% of samples, each spike near 0.575.
        /// </summary>
        float Spike(float stress, float chance)
        {
            if (rng.NextDouble() > chance * (0.15f + stress)) return (float)rng.NextDouble() * 0.15f;
            return Clamp01(0.5f + stress * 0.5f + (float)(rng.NextDouble() - 0.5) * 0.3f);
        }
        public void Dispose() { started = false; }
        static float Clamp01(float v) { return v < 0 ? 0 : v > 1 ? 1 : v; }
    }

    /// <summary>
    /// Holds the face data for the session being recorded, keyed by sample number so
    /// the waveform and the report charts stay in sync. Attach() copies the log onto
    /// the SessionData at save time.
    /// </summary>
    public static class FaceSessionLog
    {
        /// <summary>
        /// Appended in the order Record receives new sample indexes; ResultForRange scans all of
        /// it, while Attach walks it forward alongside the waveform.
        /// </summary>
        static readonly List<Entry> entries = new List<Entry>();
        /// <summary>
        /// Last sample index stored, so repeated calls for one sample add only one entry; starting
        /// at -1 lets sample 0 through.
        /// </summary>
        static int lastSample = -1;
        static float peak, peak2;          // two best snapshot candidates: the single
        static byte[] peakSnapshot, peakSnapshot2; //  best, and a later more distinct one
        /// <summary>
        /// -999 marks an empty slot and lies far enough from any real sample that the gap test
        /// passes for the first candidate.
        /// </summary>
        static int peakSample = -999, peak2Sample = -999; // where each snapshot was taken
        /// <summary>Whether face detection was actually running at any point this session.</summary>
        public static bool Used { get; private set; }

        /// <summary>Clear the log — called when a new session starts recording, so data
        /// captured while the analyzer was only previewing isn't carried into the session.</summary>
        public static void Reset()
        {
            entries.Clear();
            lastSample = -1;
            peak = 0; peak2 = 0;
            peakSample = -999; peak2Sample = -999;
            peakSnapshot = null; peakSnapshot2 = null;
            manualSnapshot = null; manualSnapshot2 = null;
            Used = false;
        }

        // Two snapshots are kept per session rather than one: the strongest frame
        // found anywhere, plus the strongest frame taken at least PeakMinGap samples
        // away from that one.
        const int PeakMinGap = 30;
        /// <summary>
        /// Its LieAt and TruthBelow thresholds turn a question's peak score into a verdict in
        /// ResultForRange.
        /// </summary>
        static readonly FaceDetectorTuning tun = new FaceDetectorTuning();

        /// <summary>A frame the user explicitly chose, saved straight from the face
        /// preview (NOT via <see cref="Record"/>). Kept as its own pair of slots and
        /// given priority over the automatic peak in <see cref="Attach"/>.</summary>
        static byte[] manualSnapshot, manualSnapshot2;

        /// <summary>
        /// Ignores null or empty data. The first call fills the primary slot and every later call
        /// overwrites the second, so after three saves the first and the last are kept. Attach
        /// still stores these photos even when no samples were recorded.
        /// </summary>
        public static void SetManualSnapshot(byte[] jpeg)
        {
            if (jpeg == null || jpeg.Length == 0) return;
            Used = true;
            if (manualSnapshot == null) manualSnapshot = jpeg; else manualSnapshot2 = jpeg;
        }

        /// <summary>
        /// Score is what Attach copies onto the waveform and what the per-question verdict peaks
        /// on.
        /// </summary>
        struct Entry { public int Sample; public float Score; public bool Blink;
                       public string[] Tells;                 // null when none
                       public float Gaze, Tension, Eyes, Brow; }  // 0..1 read panel, averaged per question

        /// <summary>frameJpeg/score/tells (optional) pick the session's verdict photo +
        /// the list of triggered tells — see <see cref="Attach"/>.</summary>
        public static void Record(int sample, float score, bool blink, List<FaceTell> tells, byte[] frameJpeg, float gaze, float tension, float eyes, float brow, bool faceFound, int landmarks)
        {
            // Snapshot selection looks at every frame's score (not just new sample
            // indexes) — it's cheap to track the running max. Picks up to two frames
            // to present on the report.
            if (frameJpeg != null && faceFound)
            {
                // Snapshot rank: the landmarks value dominates, then tells and blinks. Example:
                // landmarks 468, score 0.6, one tell and a blink give 468 + 1.8 + 40 + 10 = 519.8,
                // beating a frame with the same landmarks, score 1.0 and nothing fired (471).
                float cand = (float)landmarks
                           + score * 3f
                           + (tells != null && tells.Count > 0 ? 40f : 0f)  // any fired tell weighs heavily
                           + (blink ? 10f : 0f);
                // Ties go to the newer frame because of >=, so among equal candidates the latest
                // one is kept.
                if (peakSnapshot == null || cand >= peak)
                {
                    // The displaced best moves down to the second slot only when the two are at
                    // least PeakMinGap samples apart; otherwise the older frame is dropped and the
                    // second slot keeps what it had.
                    if (Math.Abs(sample - peakSample) >= PeakMinGap) { peak2 = peak; peak2Sample = peakSample; peakSnapshot2 = peakSnapshot; }
                    peak = cand; peakSample = sample; peakSnapshot = frameJpeg;
                }
                else if (cand > peak2 && Math.Abs(sample - peakSample) >= PeakMinGap)
                {
                    // A frame that is not the best can still take the second slot if it beats it
                    // and lies far enough from the current best.
                    peak2 = cand; peak2Sample = sample; peakSnapshot2 = frameJpeg;
                }
            }

            // Snapshot tracking above runs for every frame, but the entry list takes only the
            // first call for each new non-negative sample index; later frames of the same sample
            // stop here.
            if (sample < 0 || sample == lastSample) return;
            lastSample = sample;
            Used = true;

            string[] names = null;
            // Only the tell names are kept, in a new array, so the caller's list is not held.
            if (tells != null && tells.Count > 0) { names = new string[tells.Count]; for (int i = 0; i < tells.Count; i++) names[i] = tells[i].Name; }
            // The cap just stops a runaway session eating memory.
            if (entries.Count < 200000)
                entries.Add(new Entry { Sample = sample, Score = score, Blink = blink, Tells = names, Gaze = gaze, Tension = tension, Eyes = eyes, Brow = brow });
        }

        /// <summary>Compute the facial summary for an arbitrary sample span — the same
        /// peak/blink/tell rollup a single <see cref="SessionQuestion"/> gets.</summary>
        public static FaceQuestionResult ResultForRange(int startSample, int endSample)
        {
            // Both range ends are inclusive. With no entries in range all averages are 0,
            // BlinkCount and the tell list gain nothing, and the verdict comes from the PeakScore
            // the new result starts with.
            FaceQuestionResult q = new FaceQuestionResult();
            float sum = 0, sumGaze = 0, sumTension = 0, sumEyes = 0, sumBrow = 0;
            int n = 0;
            foreach (Entry e in entries)
            {
                if (e.Sample < startSample || e.Sample > endSample) continue;
                n++;
                sum += e.Score; sumGaze += e.Gaze; sumTension += e.Tension; sumEyes += e.Eyes; sumBrow += e.Brow;
                if (e.Score > q.PeakScore) q.PeakScore = e.Score;
                if (e.Blink) q.BlinkCount++;
                // Every firing is added, so one tell that fires on ten samples appears ten times;
                // Summarize counts them.
                if (e.Tells != null) foreach (string t in e.Tells) q.Tells.Add(new FaceTell { Name = t });
            }
            q.AvgScore = n > 0 ? sum / n : 0;
            q.AvgGaze = n > 0 ? sumGaze / n : 0;
            q.AvgTension = n > 0 ? sumTension / n : 0;
            q.AvgEyes = n > 0 ? sumEyes / n : 0;
            q.AvgBrow = n > 0 ? sumBrow / n : 0;
            // A peak at or above LieAt is deception and is tested first; at or below TruthBelow is
            // truth; anything between is inconclusive.
            q.Verdict = q.PeakScore >= tun.LieAt ? SessionResult.Deceptive
                     : q.PeakScore <= tun.TruthBelow ? SessionResult.Truthful
                     : SessionResult.Inconclusive;
            return q;
        }

        /// <summary>Copy the log onto a session being saved. Always call this — a session
        /// that never had the analyzer running just ends up with FaceUsed=false.
        /// Per-sample scores are matched by sample index.</summary>
        public static void Attach(SessionData sd)
        {
            if (sd == null)
                return;

            // An explicitly user-saved frame always wins, topping the other slot up
            // with the automatic peak if there's room.
            byte[] firstPick  = manualSnapshot  ?? peakSnapshot;
            // With no manual frames the picks are the two automatic peaks; with one manual frame
            // it goes first and the best automatic peak second; with two manual frames both
            // automatic peaks are ignored.
            byte[] secondPick = manualSnapshot2 ?? (manualSnapshot != null ? peakSnapshot : peakSnapshot2);
            // Reference equality keeps the same array from being shown in both slots.
            if (secondPick == firstPick) secondPick = null;

            // Without recorded samples nothing is matched to the waveform or questions; the
            // session is marked as using faces only if some photo exists.
            if (!Used || entries.Count == 0)
            {
                sd.FaceUsed = firstPick != null;
                sd.FaceSnapshot = firstPick;
                sd.FaceSnapshot2 = secondPick;
                return;
            }
            sd.FaceUsed = true;
            sd.FaceSnapshot = firstPick;
            sd.FaceSnapshot2 = secondPick;

            // Both samples and entries are in increasing sample order, so a
            // single forward pass (t over samples, ei over entries) covers the whole
            // session in O(n) instead of an O(entries) scan per sample.
            int ei = 0;
            // ei ends at the last entry whose Sample is at or below t, and samples before the
            // first entry take the first entry's score. Example: entries at samples 2 and 5 give t
            // = 0..4 the score from sample 2 and t = 5 onward the score from sample 5.
            for (int t = 0; t < sd.Samples.Count; t++)
            {
                while (ei + 1 < entries.Count && entries[ei + 1].Sample <= t) ei++;
                SessionSample s = sd.Samples[t];
                s.Face = entries[ei].Score;
                // The blink flag is set only on the exact sample that recorded it, so a blink is
                // not repeated across samples that reuse a held score.
                s.FaceBlink = entries[ei].Blink && entries[ei].Sample == t;
                // Writing the edited value back keeps the change even when SessionSample is a
                // value type.
                sd.Samples[t] = s;
            }

            foreach (SessionQuestion q in sd.Questions)
            {
                FaceQuestionResult f = ResultForRange(q.StartSample, q.EndSample);
                q.FacialPeak = f.PeakScore;
                q.FacialBlinks = f.BlinkCount;
                q.FacialResult = f.Verdict;
                // A question with peak 0, no blinks and no tells counts as having no facial data,
                // even if entries fell inside its range.
                q.FacialHasData = f.PeakScore > 0 || f.BlinkCount > 0 || f.Tells.Count > 0;
                q.FacialTells = Summarize(f.Tells);
                // The read panel averaged over this question — 0..1 magnitudes.
                q.FacialGaze = f.AvgGaze; q.FacialTension = f.AvgTension;
                q.FacialEyes = f.AvgEyes; q.FacialBrow = f.AvgBrow;
            }

            // Built from every entry, not only those inside questions.
            sd.FaceTellsSummary = SummarizeAllTells();
        }

        /// <summary>Tells that fired at any point across the whole session — mirrors
        /// <see cref="Summarize"/>'s per-question version, just without the top-3 cap.</summary>
        static string SummarizeAllTells()
        {
            // Counts each firing of each tell name across the whole log.
            var counts = new Dictionary<string, int>();
            foreach (Entry e in entries)
                if (e.Tells != null)
                    foreach (string n in e.Tells)
                        counts[n] = counts.TryGetValue(n, out int c) ? c + 1 : 1;
            if (counts.Count == 0) return "";
            var sorted = new List<KeyValuePair<string, int>>(counts);
            // Highest count first; List.Sort is not stable, so tells with equal counts have no
            // fixed order. The result reads like "name ×count, name ×count".
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new System.Text.StringBuilder();
            foreach (var kv in sorted) { if (sb.Length > 0) sb.Append(", "); sb.Append(kv.Key).Append(" ×").Append(kv.Value); }
            return sb.ToString();
        }

        /// <summary>
        /// Returns up to three tell names, most frequent first, without counts; null or empty input
        /// gives "".
        /// </summary>
        static string Summarize(List<FaceTell> tells)
        {
            if (tells == null || tells.Count == 0) return "";
            var counts = new Dictionary<string, int>();
            foreach (FaceTell t in tells) counts[t.Name] = counts.TryGetValue(t.Name, out int c) ? c + 1 : 1;
            var sorted = new List<KeyValuePair<string, int>>(counts);
            sorted.Sort((a, b) => b.Value.CompareTo(a.Value));
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < sorted.Count && i < 3; i++) { if (sb.Length > 0) sb.Append(", "); sb.Append(sorted[i].Key); }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Facial analysis backend: OpenCV camera (or video file) + an ONNX face-landmark
    /// model. Produces the same <see cref="FaceSample"/> stream as
    /// <see cref="SimulatedFaceAnalyzer"/>.
    /// </summary>
    public class FaceAnalyzerOnnx : IFaceAnalyzer, IDisposable
    {
        readonly string modelPath;
        readonly int cameraIndex;
        /// <summary>
        /// Side length in pixels of the square image the model receives; 192 by default.
        /// </summary>
        readonly int inputSize;
        /// <summary>
        /// Null means the model's first declared input is used.
        /// </summary>
        readonly string inputName;
        VideoCapture cap;
        InferenceSession session;
        readonly FaceDetectorTuning tun = new FaceDetectorTuning();
        readonly FaceBaseline baseline = new FaceBaseline();
        readonly System.Diagnostics.Stopwatch clock = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// earOpen is the learned open-eye ratio and earSmooth the filtered current one; both start
        /// at 0.30 and only Analyze on the worker thread changes them.
        /// </summary>
        float earOpen = 0.30f, earSmooth = 0.30f;
        /// <summary>
        /// Normalized center and zoom factor of the preview window; RunModel reads them without the
        /// lock, so a change applies from the next crop.
        /// </summary>
        float viewCx = 0.5f, viewCy = 0.5f, viewZoom = 1f;

        /// <summary>Called from the UI whenever the preview zoom window changes — the
        /// worker's next model crop then follows it.</summary>
        public void SetView(float cx, float cy, float zoom) { viewCx = cx; viewCy = cy; viewZoom = zoom; }

        // The worker thread analyzes frames and owns earOpen/earSmooth and the
        // eye-closed hysteresis; callers just poll whatever the latest result is.
        readonly object gate = new object();

        // --- detection-tuning diagnostics -----------------------------------
        // A ring buffer of recent EAR values plus running counters, read lazily
        // by Diagnostics().
        readonly float[] diagEar = Enumerable.Repeat(-1f, 240).ToArray();   // -1 = not written yet, skipped like a frame with no face
        /// <summary>
        /// Marks the ring slots where a blink was detected, printed as * by Diagnostics.
        /// </summary>
        readonly bool[]  diagBlink = new bool[240];
        int diagIdx, diagFrames, diagFaces, diagWorkerBlinks, diagPts;

        FaceSample latest;
        byte[] latestJpeg;          // most recent camera frame, JPEG-encoded, for the verdict snapshot
        bool eyesClosed;
        long lastBlinkMs;
        int pendingBlinks;          // detections not yet consumed by Next()
        /// <summary>
        /// Volatile so the worker's loop sees Dispose clearing it without a lock.
        /// </summary>
        volatile bool running;
        Thread worker;
        string status = "idle";

        /// <summary>Optional video file to play instead of a live camera — when set,
        /// <see cref="cameraIndex"/> is ignored.</summary>
        public string VideoFilePath;
        bool isVideoFile;

        /// <summary>
        /// Set when the source or model cannot be opened; volatile because the worker writes it and
        /// the UI reads it.
        /// </summary>
        public volatile bool CameraFailed;
        /// <summary>
        /// False until the worker has opened both the model and the source, so it is still false
        /// right after Start returns.
        /// </summary>
        public bool Available { get { return !CameraFailed && session != null && cap != null && cap.IsOpened(); } }
        public string Status { get { return status; } }

        public FaceAnalyzerOnnx(string modelPath, int cameraIndex = 0, int inputSize = 192, string inputName = null)
        {
            this.modelPath = modelPath; this.cameraIndex = cameraIndex;
            this.inputSize = inputSize; this.inputName = inputName;
        }

        /// <summary>
        /// Only launches the worker; the model and camera are opened there, so true means the
        /// thread started, not that capture works. Check CameraFailed, Status or Available
        /// afterwards.
        /// </summary>
        public bool Start()
        {
            bool ok = false;
            try
            {
                status = "starting…";
                // Set before the thread starts so Loop's while condition is already true when it
                // gets there.
                running = true;
                // The capture runs on its own STA background thread.
                worker = new Thread(Loop) { IsBackground = true, Name = "FaceAnalyzer" };
                worker.SetApartmentState(ApartmentState.STA);
                worker.Start();
                ok = true;
            }
            catch (Exception ex) { status = "error: " + ex.Message; CameraFailed = true; try { Pelrerio.Libs.swLog.Error("FaceAnalyzerOnnx.Start", ex); } catch { } }
            return ok;
        }

        /// <summary>
        /// Returns the shared latest object, not a copy, stamped with the caller's time; the worker
        /// replaces it with a new object per analyzed frame.
        /// </summary>
        public FaceSample Next(long timeMs)
        {
            lock (gate)
            {
                if (latest == null) return null;
                latest.TimeMs = timeMs;
                // A blink that fired on the worker thread since the last poll
                // is queued up and released here, exactly once.
                if (pendingBlinks > 0) { latest.Blink = true; pendingBlinks--; }
                else latest.Blink = false;

                return latest;
            }
        }

        /// <summary>JPEG bytes of the most recent camera frame this analyzer captured,
        /// or null if nothing has been captured yet.</summary>
        public byte[] CurrentFrameJpeg()
        {
            // Returns the array the worker stored; each frame gets a new array, so a reference
            // taken earlier keeps its bytes.
            lock (gate) return latestJpeg;
        }

        /// <summary>Snapshot of the detection-tuning diagnostics (reads under the lock;
        /// the EAR readout is computed here from the ring buffer).</summary>
        public string Diagnostics()
        {
            // Locked so the counters and ring are read as one consistent set while the worker
            // keeps writing.
            lock (gate)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("backend status  : " + status);
                sb.AppendLine("frames analyzed : " + diagFrames);
                // Integer percentage, truncated: 7 faces in 9 frames shows 77%.
                sb.AppendLine("faces found     : " + diagFaces + (diagFrames > 0 ? "  (" + (100 * diagFaces / diagFrames) + "%)" : ""));
                sb.AppendLine("model points    : " + diagPts + "   (expect 468 or 478)");
                sb.AppendLine("worker blinks   : " + diagWorkerBlinks);
                sb.AppendLine("pending (unpolled): " + pendingBlinks);
                sb.AppendLine("earOpen (learned) : " + earOpen.ToString("0.000"));
                sb.AppendLine("blink if EAR <    : " + (earOpen - tun.BlinkDrop).ToString("0.000") + "   (open " + earOpen.ToString("0.000") + " - drop " + tun.BlinkDrop.ToString("0.000") + ")");
                float mn = 99f, mx = -99f, sum = 0; int n = 0, below = 0;
                // Same closed-eye threshold Analyze uses, rebuilt from the current earOpen.
                float blinkCut = earOpen - tun.BlinkDrop;
                for (int k = 0; k < diagEar.Length; k++)
                {
                    float e = diagEar[k];
                    // Frames without a face were stored as -1 and are left out of the stats.
                    if (e < 0) continue;
                    n++; sum += e; if (e < mn) mn = e; if (e > mx) mx = e; if (e < blinkCut) below++;
                }
                sb.AppendLine("EAR min/avg/max : " + (n > 0 ? mn.ToString("0.000") + " / " + (sum / n).ToString("0.000") + " / " + mx.ToString("0.000") : "(no face yet)"));
                sb.AppendLine("EAR below closeAt: " + below + " of " + n + " frames");
                sb.AppendLine();
                sb.AppendLine("recent EAR oldest->newest ( * = blink edge ):");
                int col = 0;
                for (int k = 0; k < diagEar.Length; k++)
                {
                    // diagIdx is the next slot to overwrite and so holds the oldest value;
                    // starting there walks oldest to newest, twelve values per printed line.
                    int idx = (diagIdx + k) % diagEar.Length;
                    float e = diagEar[idx];
                    if (e < 0) continue;
                    sb.Append(e.ToString("0.00")).Append(diagBlink[idx] ? "* " : "  ");
                    if (++col % 12 == 0) sb.AppendLine();
                }
                sb.AppendLine();
                return sb.ToString();
            }
        }

        void Loop()
        {
            try
            {
                // The model, the source and the clock are all opened on this thread; any failure
                // here ends the thread with status and CameraFailed set.
                session = new InferenceSession(modelPath);
                if (!string.IsNullOrEmpty(VideoFilePath))
                {
                    // Video-file source instead of a live camera.
                    isVideoFile = true;
                    cap = new VideoCapture(VideoFilePath);
                    if (!cap.IsOpened()) { status = "no video"; CameraFailed = true; try { cap.Dispose(); } catch { } try { session.Dispose(); } catch { } return; }
                }
                else
                {
                    // Ask the webcam for 1280x960.
                    cap = new VideoCapture(cameraIndex);
                    if (!cap.IsOpened()) { status = "no camera"; CameraFailed = true; try { cap.Dispose(); } catch { } try { session.Dispose(); } catch { } return; }
                    cap.Set(VideoCaptureProperties.FrameWidth, 1280);
                    cap.Set(VideoCaptureProperties.FrameHeight, 960);
                    // If the camera came back widescreen (or reported no height),
                    // drop back to a plain 640x480 request.
                    double cw = cap.Get(VideoCaptureProperties.FrameWidth), ch = cap.Get(VideoCaptureProperties.FrameHeight);
                    // 1280x960 gives a ratio of 1.33 and is kept; a camera answering 1280x720
                    // (1.78) or reporting zero height gets 640x480 requested instead.
                    if (ch <= 0 || (cw / ch) > 1.4) { cap.Set(VideoCaptureProperties.FrameWidth, 640); cap.Set(VideoCaptureProperties.FrameHeight, 480); }
                }
                // The clock starts only once the source is open, so Analyze's times count from
                // capture start.
                clock.Start();
                status = "running";
            }
            catch (Exception ex)
            {
                status = "error: " + ex.Message; CameraFailed = true;
                try { if (cap != null) cap.Dispose(); } catch { }
                try { if (session != null) session.Dispose(); } catch { }
                try { Pelrerio.Libs.swLog.Error("FaceAnalyzerOnnx.Loop.init", ex); } catch { }
                return;
            }

            using (var frame = new Mat())
            {
                while (running)
                {
                    try
                    {
                        // Pump window messages on this thread once per iteration so
                        // the capture driver's message-based work can run.
                        try { System.Windows.Forms.Application.DoEvents(); } catch { }
                        // A failed or empty read waits 10 ms and retries; continue skips the 20 ms
                        // pause at the bottom.
                        if (!cap.Read(frame) || frame.Empty())
                        {
                            // End of video file — loop it back to the start rather
                            // than stopping.
                            if (isVideoFile) { try { cap.Set(VideoCaptureProperties.PosFrames, 0); } catch { } }
                            Thread.Sleep(10); continue;
                        }

                        FaceSample s = Analyze(frame);

                        // Keep the most recent frame on hand (small JPEG) so the face
                        // report can embed a snapshot.
                        byte[] jpeg = null;
                        // An encoding failure leaves jpeg null, which clears latestJpeg for that
                        // frame; quality 70 keeps the bytes small.
                        try { Cv2.ImEncode(".jpg", frame, out jpeg, new[] { (int)ImwriteFlags.JpegQuality, 70 }); } catch { }

                        lock (gate)
                        {
                            // The sample, its JPEG and the diagnostics change together under the
                            // lock, so readers never pair one frame's sample with another frame's
                            // counts. A blink is moved into pendingBlinks and cleared on the
                            // published sample, so only Next shows it.
                            latest = s;
                            latestJpeg = jpeg;

                            diagFrames++;
                            if (s.FaceFound) diagFaces++;
                            // Landmarks hold x, y and z per point, hence the division by 3.
                            if (s.Landmarks != null) diagPts = s.Landmarks.Length / 3;
                            diagEar[diagIdx] = s.FaceFound ? s.Ear : -1f;
                            diagBlink[diagIdx] = s.Blink;
                            diagIdx = (diagIdx + 1) % diagEar.Length;
                            // Park the blink in pendingBlinks; Next() releases it.
                            if (s.Blink) { pendingBlinks++; diagWorkerBlinks = diagWorkerBlinks + 1; s.Blink = false; }
                        }
                    }
                    catch (Exception ex) { try { Pelrerio.Libs.swLog.Error("FaceAnalyzer.Loop", ex); } catch { } }
                    // A 20 ms pause per pass holds the loop to about 50 frames per second before
                    // analysis time is counted.
                    Thread.Sleep(20);
                }
            }

            // Runs on the worker after running goes false, so the capture and model are released
            // on the thread that opened them.
            try { if (cap != null) { cap.Release(); try { cap.Dispose(); } catch { } } } catch { }
            try { if (session != null) session.Dispose(); } catch { }
        }

        // --- core analysis ---------------------------------------------------
        FaceSample Analyze(Mat frameBgr)
        {
            // Next overwrites TimeMs with the caller's time, so this clock only matters until the
            // sample is polled.
            long now = clock.ElapsedMilliseconds;
            var f = new FaceSample { TimeMs = now };

            float[] lm = RunModel(frameBgr);
            // Without a full landmark set the frame reports no face and the closed-eye state
            // resets, so a blink can fire as soon as closed eyes are seen again.
            if (lm == null || lm.Length < 468 * 3) { f.FaceFound = false; eyesClosed = false; return f; }
            f.FaceFound = true; f.Landmarks = lm;

            int W = frameBgr.Width, H = frameBgr.Height;
            // Pixel distance between the outer eye corners; dividing by it makes the measures
            // below independent of face size and distance. The floor of 1 prevents division by
            // zero.
            float iod = Dist(lm, REyeOut, LEyeOut, W, H);
            if (iod < 1) iod = 1;

            // --- eyes: bilateral EAR + hysteresis
            float earL = Ear(lm, REye, W, H), earR = Ear(lm, LEye, W, H);
            float ear = (earL + earR) * 0.5f;
            f.Ear = ear;
            // Exponential smoothing with weight 0.80: each frame moves the smoothed value 80% of
            // the way to the new reading.
            earSmooth += (ear - earSmooth) * 0.80f;
            // The open level climbs fast (30% of the gap per frame) and sinks slowly (1%), so
            // short closures barely pull it down; at 0.30 with smoothed 0.10 it drops to 0.298 in
            // one frame. It never goes below 0.15.
            if (earSmooth > earOpen) earOpen += (earSmooth - earOpen) * 0.30f;
            else earOpen += (earSmooth - earOpen) * 0.01f;
            if (earOpen < 0.15f) earOpen = 0.15f;

            float closeAt = earOpen - tun.BlinkDrop;   // eye counts as "closed" once EAR falls this far below the learned open level
            // The reopen threshold sits 0.6 × BlinkDrop above the close threshold; that gap stops
            // a value hovering at one threshold from firing several blinks.
            float openAt = earOpen - tun.BlinkDrop * 0.4f;
            long nowMs = clock.ElapsedMilliseconds;
            // Fires once per closure on the closing edge: eyesClosed must first be cleared by the
            // smoothed value rising past openAt, and more than 100 ms must have passed since the
            // last blink.
            if (earSmooth < closeAt && !eyesClosed && nowMs - lastBlinkMs > 100) // 100 ms de-bounce
            {
                f.Blink = true; eyesClosed = true; lastBlinkMs = nowMs;
            }
            else if (earSmooth > openAt) eyesClosed = false;

            // --- mouth / lips (normalized by inter-ocular distance)
            float mouthOpen = Dist(lm, MouthUp, MouthLo, W, H) / iod;
            float mouthW = Dist(lm, MouthL, MouthR, W, H);
            f.MouthOpen = Clamp01((mouthOpen / iod > 0 ? mouthOpen : 0) / 0.5f);
            // A mouth width of 0.95 inter-ocular distance scores 0 and 1.35 scores 1; 1.15 gives
            // 0.5.
            f.LipCornerPull = Clamp01(((mouthW / iod) - 0.95f) / 0.40f);
            // Grows as the lips close: a gap of 0 gives 1, 0.09 gives 0.5, and 0.18 or more gives
            // 0.
            f.LipPress = Clamp01((0.18f - mouthOpen) / 0.18f);

            // --- brow / eyes / nose
            float browRaise = Dist(lm, RBrow, REyeTop, W, H) / iod;
            f.BrowRaise = Clamp01((browRaise - 0.22f) / 0.18f);
            f.BrowLower = Clamp01((0.22f - browRaise) / 0.15f);
            float noseToBridge = Dist(lm, NoseBridge, NoseTip, W, H) / iod;
            // A shorter bridge-to-tip distance reads as wrinkling: 0.32 gives 0, 0.22 gives 1.
            f.NoseWrinkle = Clamp01((0.32f - noseToBridge) / 0.10f);
            // Uses the raw ratio, not the smoothed one: 0.30 gives 0, 0.42 gives 1.
            f.EyeWiden = Clamp01((ear - 0.30f) / 0.12f);

            // --- smirk asymmetry
            f.SmirkAsym = Clamp01(Math.Abs(Y(lm, MouthL, H) - Y(lm, MouthR, H)) / iod / 0.15f);

            // --- head pose proxies
            float eyeMidX = (X(lm, REyeOut, W) + X(lm, LEyeOut, W)) * 0.5f;
            // Yaw and pitch are scaled offsets, not measured angles: a nose tip 0.25 inter-ocular
            // distance sideways from the eye midpoint gives 15.
            f.HeadYaw = (X(lm, NoseTip, W) - eyeMidX) / iod * 60f;
            float faceCy = (Y(lm, NoseBridge, H) + Y(lm, ChinTip, H)) * 0.5f;
            f.HeadPitch = (Y(lm, NoseTip, H) - faceCy) / iod * 40f;
            // Roll is the angle in degrees of the line through the outer eye corners; a level face
            // gives 0.
            f.HeadRoll = (float)(Math.Atan2(Y(lm, LEyeOut, H) - Y(lm, REyeOut, H),
                                            X(lm, LEyeOut, W) - X(lm, REyeOut, W)) * 180.0 / Math.PI);

            // --- gaze-away: iris offset from the eye's corner mid (needs iris landmarks)
            if (lm.Length >= 478 * 3)
            {
                // Iris x offset from the midpoint of the eye corners, divided by eye width plus 1
                // pixel; an offset of half the width gives 1.
                float reMid = (X(lm, REye[0], W) + X(lm, REye[3], W)) * 0.5f;
                float riX = X(lm, RIris, W);
                float rw = Math.Abs(X(lm, REye[3], W) - X(lm, REye[0], W)) + 1f;
                f.GazeAway = Clamp01(Math.Abs(riX - reMid) / rw / 0.50f);
            }
            else f.GazeAway = Clamp01(Math.Abs(f.HeadYaw) / 30f);

            return f;
        }

        // --- model input -----------------------------------------------------
        // Expects a single [1,3,S,S] float input. The first output holds at least
        // 468 (x, y, z) landmarks in input-pixel space; an optional second output
        // is a face-presence logit.
        float[] RunModel(Mat frameBgr)
        {
            try
            {
                int cw = frameBgr.Width, ch = frameBgr.Height;

                // Preview-zoom window (square, centered on the pan point): crop it
                // and run the model on that instead of the whole frame.
                int cropSize = Math.Min(cw, ch);
                // The window side is the frame's short side divided by zoom, with at least 48
                // pixels; zoom below 1 counts as 1. Example: 1280x960, zoom 2, center 0.5 gives
                // win 480 at (400, 240).
                int win = Math.Max(48, (int)(cropSize / Math.Max(1f, viewZoom)));
                int cropX = (int)(viewCx * cw) - win / 2, cropY = (int)(viewCy * ch) - win / 2;
                // These clamps pull the window back inside the frame when the pan point sits near
                // an edge.
                if (cropX < 0) cropX = 0; if (cropX + win > cw) cropX = cw - win;
                if (cropY < 0) cropY = 0; if (cropY + win > ch) cropY = ch - win;

                using (var roi = new Mat(frameBgr, new Rect(cropX, cropY, win, win)))
                using (var rgb = new Mat())
                using (var small = new Mat())
                {
                    Cv2.CvtColor(roi, rgb, ColorConversionCodes.BGR2RGB);
                    Cv2.Resize(rgb, small, new OpenCvSharp.Size(inputSize, inputSize));

                    // Layout is batch, channel, row, column, with RGB channels scaled to 0..1.
                    var input = new DenseTensor<float>(new[] { 1, 3, inputSize, inputSize });
                    var idx = small.GetGenericIndexer<Vec3b>();
                    for (int y = 0; y < inputSize; y++)
                        for (int x = 0; x < inputSize; x++)
                        {
                            var p = idx[y, x];
                            input[0, 0, y, x] = p.Item0 / 255f;
                            input[0, 1, y, x] = p.Item1 / 255f;
                            input[0, 2, y, x] = p.Item2 / 255f;
                        }

                    string inName = inputName ?? System.Linq.Enumerable.First(session.InputMetadata.Keys);
                    using (var results = session.Run(new List<NamedOnnxValue> { NamedOnnxValue.CreateFromTensor(inName, input) }))
                    {
                        var outs = results.ToList();
                        float[] landmarks = outs[0].AsEnumerable<float>().ToArray();
                        // 1404 is 468 × 3, the smallest output holding every landmark.
                        if (landmarks.Length < 1404) return null;  // unknown shape — can't read landmarks

                        // Optional face-presence output: skip frames where the model
                        // is confident there is no face.
                        if (outs.Count > 1)
                        {
                            float presence = System.Linq.Enumerable.First(outs[1].AsEnumerable<float>());
                            // Sigmoid of the logit; 0.08 matches a logit of about -2.44, so only
                            // frames the model is fairly sure hold no face are dropped.
                            float presenceProb = 1f / (1f + (float)Math.Exp(-presence));
                            if (presenceProb < 0.08f) return null;
                        }

                        // Map each landmark from the model's input space back through
                        // the zoom crop to normalized full-frame coordinates.
                        // The 468 face points are copied, plus the 10 iris points when the model gives them.
                        int pts = landmarks.Length >= 478 * 3 ? 478 : 468;
                        float[] lm = new float[pts * 3];
                        // Example: x at input pixel 96 of 192 in that 480 window at 400 maps to
                        // (400 + 240) / 1280 = 0.5. z is only divided by input size.
                        for (int i = 0; i < pts; i++)
                        {
                            float px = landmarks[i * 3] / inputSize;
                            float py = landmarks[i * 3 + 1] / inputSize;
                            lm[i * 3] = (cropX + px * win) / cw;
                            lm[i * 3 + 1] = (cropY + py * win) / ch;
                            lm[i * 3 + 2] = landmarks[i * 3 + 2] / inputSize;
                        }
                        return lm;
                    }
                }
            }
            catch (Exception ex) { try { Pelrerio.Libs.swLog.Error("FaceAnalyzer.RunModel", ex); } catch { } return null; }
        }

        // --- helpers -------------------------------------------------------
        static float X(float[] lm, int i, int W) { return lm[i * 3] * W; }
        static float Y(float[] lm, int i, int H) { return lm[i * 3 + 1] * H; }
        static float Dist(float[] lm, int a, int b, int W, int H)
        {
            // Landmarks are normalized, so scaling by width and height gives pixel distances.
            float dx = (lm[a * 3] - lm[b * 3]) * W, dy = (lm[a * 3 + 1] - lm[b * 3 + 1]) * H;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
        static float Ear(float[] lm, int[] e, int W, int H)
        {
            // Eye aspect ratio: the two vertical lid gaps over twice the corner-to-corner width,
            // using the contour order p0..p5; a zero width returns 0.3 as an open-eye value.
            float v1 = Dist(lm, e[1], e[5], W, H) + Dist(lm, e[2], e[4], W, H);
            float h = 2f * Dist(lm, e[0], e[3], W, H);
            return h > 0 ? v1 / h : 0.3f;
        }
        static float Clamp01(float v) { return v < 0 ? 0 : v > 1 ? 1 : v; }

        // Face-mesh eye contours (MediaPipe canonical indices, eye-corner
        // to eye-corner order) for EAR, plus the other landmark indices this
        // analyzer reads directly.
        static readonly int[] REye = {33, 160, 158, 133, 153, 144};
        /// <summary>
        /// REyeOut and LEyeOut equal REye[0] and LEye[3], so the corners used for inter-ocular
        /// distance are also the EAR corners.
        /// </summary>
        static readonly int[] LEye = {362, 385, 387, 263, 373, 380};
        /// <summary>
        /// The iris indices 468 and 473 exist only in 478-point meshes.
        /// </summary>
        const int NoseTip=1, MouthUp=13, MouthLo=14, MouthL=61, MouthR=291,
                  RBrow=105, LBrow=334, REyeTop=159, LEyeTop=386,
                  NoseBridge=168, ChinTip=152, REyeOut=33, LEyeOut=263,
                  RIris=468, LIris=473;

        /// <summary>
        /// Waits at most 700 ms for the worker; if it is still inside a model run then, Dispose
        /// returns anyway and the worker releases the camera and model when its loop ends.
        /// </summary>
        public void Dispose() { running = false; try { if (worker != null) worker.Join(700); } catch { } }
    }
}
