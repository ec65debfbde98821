/*
 * Defines the per-frame face record, the tells found in it, the tuning values, a running baseline
 * and a per-question summary. FaceBaseline.Observe learns each channel's usual level from face
 * frames. Once the baseline has seen 20 frames, FaceTells.Detect compares each frame against it
 * and appends FaceTell entries to that frame's Tells list, each with a 0..1 strength. Detection
 * keys on rises above the baseline rather than on absolute levels, using thresholds from
 * FaceDetectorTuning, and pairs some tells so that a frame gets at most one of each pair.
 */
using System.Collections.Generic;

// THE DATA THAT FLOWS THROUGH THE WHOLE FACE PIPELINE.
//
// Any source that emits FaceSample instances can feed everything downstream.

namespace USBPolygraph2.UI
{
    // One frame of face analysis.  Every value is normalised and time-stamped.
    public class FaceSample
    {
        public long TimeMs;                 // stopwatch ms (NOT a DateTime - ms ordering)
        public bool FaceFound;              // false = no face this frame

        // eye state
        public float Ear;                   // 0..1, higher = eyes open
        public bool Blink;                  // a full blink edge this frame

        // gaze
        public float GazeAway;              // 0..1, how far the eyes left the forward cone

        // head pose, degrees; yaw = left/right shake, pitch = nod/shrink, roll = tilt
        public float HeadYaw;
        public float HeadPitch;
        public float HeadRoll;

        // --- action-unit-like expression channels (each 0..1) ---
        public float BrowRaise;             // AU1+2: fear / surprise / "oh no"
        public float BrowLower;             // AU4: worry, concentration, lying load
        public float LipCornerPull;         // AU12: smile or its opposite
        public float LipPress;              // AU24: pressed / compressed lips
        public float NoseWrinkle;           // AU9: disgust / contempt
        public float MouthOpen;             // AU26: surprise, relief
        public float SmirkAsym;             // |AU12L - AU12R|: one-sided = questionable
        public float EyeWiden;              // AU5: alert / fear

        // The full landmark set (if the detector has one).  null is fine.
        public float[] Landmarks;

        // Tells detected on this frame
        public List<FaceTell> Tells = new List<FaceTell>();
    }

    // One detected "tell" - a distinct behavioural turning point.
    public class FaceTell
    {
        public FaceTellId Id;
        /// <summary>
        /// Empty when built with the parameterless constructor; the other constructor fills it from
        /// FaceTells.Name.
        /// </summary>
        public string Name = "";
        public long TimeMs;
        public float Strength;              // 0..1
        public FaceTell() {}
        public FaceTell(FaceTellId id, long t, float s) { Id = id; TimeMs = t; Strength = s; Name = FaceTells.Name(id); }
    }

    // Display names for each tell, plus the per-frame detector
    public static class FaceTells
    {
        /// <summary>
        /// Falls back to the enum member's own name for any id missing from Names.
        /// </summary>
        public static string Name(FaceTellId id) { string n; return Names.TryGetValue(id, out n) ? n : id.ToString(); }

        public static readonly Dictionary<FaceTellId, string> Names = new Dictionary<FaceTellId, string> {
            { FaceTellId.BlinkBurst,     "Blink Burst" },
            { FaceTellId.GazeAversion,   "Gaze Aversion" },
            { FaceTellId.SuppressedSmile,"Suppressed Smile" },
            { FaceTellId.Contempt,       "Contempt" },
            { FaceTellId.FearFlash,      "Fear Flash" },
            { FaceTellId.EyeBlock,       "Eye Block" },
            { FaceTellId.LipCompression, "Lip Compression" },
            { FaceTellId.BrowFlash,      "Brow Flash" },
            { FaceTellId.Disgust,        "Disgust" },
            { FaceTellId.PullBack,       "Pull-Back" },
        };
        // delta-from-baseline against a tunable floor
        public static void Detect(FaceSample s, FaceBaseline b, FaceDetectorTuning t,
                                  float blinkRatePerSec, bool eyeBlock)
        {
            // Returns without adding anything on frames with no face and until the baseline has
            // seen 20 face frames. Each call appends to s.Tells without clearing it.
            if (s == null || !s.FaceFound || b == null || !b.Ready) return;
            // D is the shared "rise above baseline" threshold (0.16 by default) used by most
            // tells; brow flash, gaze aversion and blink burst use their own thresholds.
            float D = t.TellDelta;
            // Each delta is the frame value minus the learned baseline, so a face with naturally
            // pressed lips needs a bigger press to trigger. A suppressed smile needs corner pull
            // of at least D and lip press of at least 0.6·D; otherwise lip press of at least D
            // alone gives lip compression, so a frame never carries both. E.g. dPull 0.20 and dLip
            // 0.12 give a suppressed smile of strength min(0.20, 0.12)/0.4 = 0.3.
            float dLip = s.LipPress - b.LipPress;
            float dPull = s.LipCornerPull - b.LipCornerPull;
            // A fear flash needs brow raise and eye widening both at or above D; failing that, a
            // brow rise of at least FlashDelta (0.25) is a brow flash. So dBrow 0.30 with dWide
            // 0.10 gives a brow flash of strength 0.75.
            float dBrow = s.BrowRaise - b.BrowRaise;
            float dNose = s.NoseWrinkle - b.NoseWrinkle;
            float dSmirk = s.SmirkAsym - b.SmirkAsym;
            float dWide = s.EyeWiden - b.EyeWiden;
            // Gaze aversion uses GazeDelta rather than D, with strength dGaze/0.5. A blink burst
            // fires when the rate exceeds the baseline by BlinkBurstRate, and its strength counts
            // only the excess: 1.5/s over a baseline of 0.2/s gives (1.3 - 0.6)/2 = 0.35, while a
            // rate exactly at the threshold adds a tell of strength 0. Eye block and pull-back
            // carry fixed strengths. Pull-back fires on pitch at or below -18° or yaw beyond ±18°,
            // but not on positive pitch.
            float dGaze = s.GazeAway - b.GazeAway;

            // 1. BLINK BURST: sudden spike in blink RATE against baseline
            if (blinkRatePerSec - b.BlinkRate >= t.BlinkBurstRate)
                s.Tells.Add(new FaceTell(FaceTellId.BlinkBurst, s.TimeMs, Clamp01((blinkRatePerSec - b.BlinkRate - t.BlinkBurstRate) / 2f)));

            // 2. EYE BLOCK: held blink (reported by the caller that owns the
            //    blink state machine - passed in via eyeBlock flag)
            if (eyeBlock) s.Tells.Add(new FaceTell(FaceTellId.EyeBlock, s.TimeMs, 0.7f));

            // 3. GAZE AVERSION: eyes leave the forward cone
            if (dGaze >= t.GazeDelta) s.Tells.Add(new FaceTell(FaceTellId.GazeAversion, s.TimeMs, Clamp01(dGaze / 0.5f)));

            // 4. SUPPRESSED SMILE: mouth corners UP but lips being compressed
            if (dPull >= D && dLip >= D * 0.6f)
                s.Tells.Add(new FaceTell(FaceTellId.SuppressedSmile, s.TimeMs, Clamp01(System.Math.Min(dPull, dLip) / 0.4f)));
            // LIP COMPRESSION (tension without the smile)
            else if (dLip >= D)
                s.Tells.Add(new FaceTell(FaceTellId.LipCompression, s.TimeMs, Clamp01(dLip / 0.4f)));

            // 5. CONTEMPT: one mouth corner up, a real asymmetry
            if (dSmirk >= D) s.Tells.Add(new FaceTell(FaceTellId.Contempt, s.TimeMs, Clamp01(dSmirk / 0.4f)));

            // 6. FEAR FLASH: brows up + eyes wide together
            if (dWide >= D && dBrow >= D) s.Tells.Add(new FaceTell(FaceTellId.FearFlash, s.TimeMs, Clamp01(System.Math.Min(dWide, dBrow) / 0.4f)));
            else if (dBrow >= t.FlashDelta) s.Tells.Add(new FaceTell(FaceTellId.BrowFlash, s.TimeMs, Clamp01(dBrow / 0.4f)));

            // 7. DISGUST: nose wrinkle
            if (dNose >= D) s.Tells.Add(new FaceTell(FaceTellId.Disgust, s.TimeMs, Clamp01(dNose / 0.4f)));

            // 8. PULL-BACK: head pitched back or turned away past its own threshold
            if (s.HeadPitch <= -t.PullBackDeg || s.HeadYaw <= -t.PullBackDeg || s.HeadYaw >= t.PullBackDeg)
                s.Tells.Add(new FaceTell(FaceTellId.PullBack, s.TimeMs, 0.6f));
        }

        /// <summary>
        /// Keeps every tell strength within 0..1, however large the delta.
        /// </summary>
        static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }
    }

    // Tuning values for detection and scoring.
    public class FaceDetectorTuning
    {
        public float GazeAwayTrigger = 0.45f;   // how far off-forward counts as "away"
        public float TellTrigger = 0.55f;       // channel value that counts as a tell
        public float FlashDelta = 0.25f;        // brow rise above baseline = flash
        public float PullBackDeg = 18f;         // head turn/pitch = pull-back
        public float BlinkBurstRate = 0.6f;     // blinks/sec above baseline = burst
        /// <summary>
        /// This is D in Detect.
        /// </summary>
        public float TellDelta = 0.16f;         // channel rise above baseline = a tell
        public float GazeDelta = 0.22f;         // gaze-away rise above baseline
        public float EyeBlockMs = 350f;         // held-blink duration
        public float BlinkDrop = 0.015f;        // EAR near-closed from a moving baseline = blink
        // weights for the composite
        public float wBlink = 0.20f, wGaze = 0.18f, wTells = 0.34f, wHead = 0.10f, wTension = 0.18f;
        /// <summary>
        /// Each pushed frame moves the live score 12% of the way toward the raw reading.
        /// DeceptionScorer.Raw divides the weighted sum by the weight total, so the weights need
        /// not add up to 1, although the defaults do.
        /// </summary>
        public float Smoothing = 0.12f;         // EMA
        /// <summary>
        /// A question's peak at or above LieAt reads as deception, at or below TruthBelow as
        /// truthful, and anything in between as inconclusive.
        /// </summary>
        public float LieAt = 62f, TruthBelow = 38f;   // VERDICT thresholds
    }

    /// <summary>
    /// Ear and GazeAway start at 0.3 and 0.05 and the other fields at 0, but the first observed
    /// frame replaces all of them because its weight is 1.
    /// </summary>
    public class FaceBaseline
    {
        public float Ear = 0.3f, GazeAway = 0.05f, LipPress, BrowRaise,
                     BrowLower, NoseWrinkle, LipCornerPull,
                     SmirkAsym, EyeWiden, Tension;
        public float BlinkRate;
        int n;
        /// <summary>
        /// True after 20 face frames; Detect does nothing before then.
        /// </summary>
        public bool Ready { get { return n >= 20; } }

        public void Observe(FaceSample s)
        {
            if (s == null || !s.FaceFound) return;
            n++;
            // A weight of 1/n over the first 120 face frames gives an exact running mean, e.g. a
            // mean of 0.2 and a new value of 0.6 at n = 4 give 0.2 + 0.4/4 = 0.3. After that the
            // weight stays at 1/120, an exponential average that keeps following slow drift.
            float a = 1f / System.Math.Min(n, 120);   // running mean, then EMA after 120 samples
            Ear += (s.Ear - Ear) * a;
            GazeAway += (s.GazeAway - GazeAway) * a;
            LipPress += (s.LipPress - LipPress) * a;
            BrowRaise += (s.BrowRaise - BrowRaise) * a;
            BrowLower += (s.BrowLower - BrowLower) * a;
            NoseWrinkle += (s.NoseWrinkle - NoseWrinkle) * a;
            LipCornerPull += (s.LipCornerPull - LipCornerPull) * a;
            SmirkAsym += (s.SmirkAsym - SmirkAsym) * a;
            EyeWiden += (s.EyeWiden - EyeWiden) * a;
            // Tension is the mean of lip press, brow lower and nose wrinkle, the same mix that
            // DeceptionScorer.Raw compares against it.
            Tension += ((s.LipPress + s.BrowLower + s.NoseWrinkle) / 3f - Tension) * a;
        }
    }

    // Per-question window: peak is the verdict source
    public class FaceQuestionResult
    {
        /// <summary>
        /// DeceptionScorer fills the blink count, peak and smoothed average score, and the tells
        /// during a question, and sets the verdict when the question ends.
        /// </summary>
        public int BlinkCount;
        public float PeakScore, AvgScore, AvgGaze, AvgTension, AvgEyes, AvgBrow;
        public SessionResult Verdict;
        public List<FaceTell> Tells = new List<FaceTell>();
    }
}
