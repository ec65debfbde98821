/*
 * Folds each camera frame into a 0..100 score. Push updates the baseline on calm frames, keeps a
 * 10 s window of blinks, lets Raw blend five channel readings by weight, and smooths the result.
 * Between BeginQuestion and EndQuestion it also collects the question's blinks, peak score and
 * tells, and EndQuestion turns the peak into a verdict.
 */
using System.Collections.Generic;

// TURNS THE FACE CHANNELS INTO ONE 0..100 READING.
//
// A per-question peak is what the analyst reads, an EMA smooths the live
// number.  The weights and thresholds live in Tuning.

namespace USBPolygraph2.UI
{
    public class DeceptionScorer
    {
        public float Score;                 // 0..100
        public FaceDetectorTuning Tuning = new FaceDetectorTuning();
        public FaceBaseline Baseline = new FaceBaseline();

        // rolling blink-rate window (last 10s)
        Queue<long> blinkTimes = new Queue<long>();
        bool inQuestion;
        FaceQuestionResult cur;

        // Push once per camera frame
        public void Push(FaceSample s, bool calm)
        {
            if (s == null) return;
            if (calm) Baseline.Observe(s);   // baseline only learns from calm frames

            // Old blinks are pruned from the front only, so TimeMs must not go backward between
            // pushes.
            if (s.Blink) blinkTimes.Enqueue(s.TimeMs);
            while (blinkTimes.Count > 0 && s.TimeMs - blinkTimes.Peek() > 10000) blinkTimes.Dequeue();
            // Blinks in the last 10 s divided by 10, e.g. 7 blinks give 0.7 per second.
            float rate = blinkTimes.Count / 10f;   // blinks per second over 10s

            float raw = Raw(s, rate);
            // With the default smoothing, a score of 40 and a raw value of 90 give 46.
            Score += (raw - Score) * Tuning.Smoothing;
            if (Score < 0) Score = 0; if (Score > 100) Score = 100;

            if (inQuestion && cur != null)
            {
                if (s.Blink) cur.BlinkCount++;
                if (Score > cur.PeakScore) cur.PeakScore = Score;
                // AvgScore is a slow exponential average that starts from 0, not a true mean over
                // the question.
                cur.AvgScore += (Score - cur.AvgScore) * 0.05f;
                if (s.Tells != null && s.Tells.Count > 0) cur.Tells.AddRange(s.Tells);
            }
        }

        /// <summary>
        /// Tells already attached to the sample count toward the score; Push does not run detection
        /// itself. Example: gaze 0.5, tells 1, head 0.5, tension 0.1 and blink 0 with the default
        /// weights give 0.09 + 0.34 + 0.05 + 0.018 = 0.498, which becomes 49.8.
        /// </summary>
        float Raw(FaceSample s, float blinkRate)
        {
            var t = Tuning;
            float blink = Clamp01((blinkRate - Baseline.BlinkRate - t.BlinkBurstRate) / 3f);
            float gaze  = Clamp01((s.GazeAway - Baseline.GazeAway - 0.1f) / 0.6f);
            // Two or more tells saturate this channel at 1.
            float tells = Clamp01((s.Tells != null ? s.Tells.Count : 0) / 2f);
            // Yaw 20 and pitch -10 give 30/60 = 0.5.
            float head  = Clamp01((System.Math.Abs(s.HeadYaw) + System.Math.Abs(s.HeadPitch)) / 60f);
            float tension = Clamp01((s.LipPress + s.BrowLower + s.NoseWrinkle) / 3f - Baseline.Tension);

            float v = blink * t.wBlink + gaze * t.wGaze + tells * t.wTells + head * t.wHead + tension * t.wTension;
            float total = t.wBlink + t.wGaze + t.wTells + t.wHead + t.wTension;
            return total > 0 ? (v / total) * 100f : 0;
        }

        // ---------------- per-question window ----------------
        public void BeginQuestion() { inQuestion = true; cur = new FaceQuestionResult(); }
        public FaceQuestionResult EndQuestion()
        {
            inQuestion = false;
            // Ending without a started question gives an empty result whose peak of 0 reads as
            // truthful.
            var r = cur ?? new FaceQuestionResult();
            r.Verdict = r.PeakScore >= Tuning.LieAt ? SessionResult.Deceptive
                      : r.PeakScore <= Tuning.TruthBelow ? SessionResult.Truthful : SessionResult.Inconclusive;
            cur = null;
            return r;
        }

        static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }
}
