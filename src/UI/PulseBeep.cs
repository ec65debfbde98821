/*
 * Plays a short synthesized beep at a tempo that tracks a heart rate supplied through repeated
 * Update calls. The sound comes from static tuning fields that PulseTuneForm edits: Changed bumps
 * ParamVersion, and each instance compares it with builtVersion and rebuilds its SoundPlayer from
 * a fresh WAV byte array on the next Update. Update smooths the bpm, advances a beat phase by the
 * elapsed time and plays a beep when the phase wraps. TestBeep builds its own player and plays
 * synchronously, so it blocks its caller for the length of the beep.
 */
using System;
using System.IO;
using System.Media;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    // The heart pulse is audible as a soft beep whose rate follows the
    // heart rate. No audio assets ship with the app, so the single beep is a
    // synthesized PCM WAV in memory rather than a wav resource.
    public class PulseBeep : IDisposable
    {
        // Beep voicing and smoothing; PulseTuneForm changes these at run time.
        public static bool Muted = false;
        /// <summary>
        /// Read only when a WAV is built, so a new value is heard after Changed triggers a rebuild.
        /// </summary>
        public static double BeepFreqHz = 975;
        /// <summary>
        /// Clamped to 20–500 ms when the WAV is built.
        /// </summary>
        public static double BeepLenMs = 90;
        /// <summary>
        /// Clamped to 0–1 when the WAV is built; it scales the peak sample amplitude.
        /// </summary>
        public static double BeepVolume = 0.6;
        // How fast the beep tempo follows the heart rate; smaller is snappier.
        public static double SmoothTauMs = 400;

        // Bumped by Changed() whenever a tuning value moves; Update() rebuilds
        // the cached beep on the next tick.
        public static int ParamVersion = 0;

        /// <summary>
        /// Update compares with != rather than &lt;, so any new value triggers the rebuild.
        /// </summary>
        public static void Changed() { ParamVersion++; }

        private SoundPlayer player;
        private MemoryStream wavStream;
        /// <summary>
        /// Set to ParamVersion only after a rebuild succeeds; after a failed rebuild it keeps its
        /// old value, so the next Update tries again.
        /// </summary>
        private int builtVersion = -1;

        // Beat schedule: phase advances by the smoothed bpm / 60 per second and
        // a beep sounds each time it passes a whole cycle.
        private double phase;
        /// <summary>
        /// Zero means no tick yet; Update then takes the first call's time as its starting point.
        /// </summary>
        private long lastMs;
        /// <summary>
        /// Starts at 72, so the first beeps ramp from a resting tempo toward the measured rate.
        /// </summary>
        private double smoothBpm = 72;

        public PulseBeep()
        {
            Rebuild();
        }

        private void Rebuild()
        {
            try
            {
                // The old player and stream are released only after the new ones are built and
                // loaded.
                SoundPlayer oldP = player;
                MemoryStream oldS = wavStream;

                wavStream = new MemoryStream(BuildBeepWav());
                player = new SoundPlayer(wavStream);
                player.Load();
                builtVersion = ParamVersion;

                try { if (oldP != null) oldP.Stop(); } catch { }
                try { if (oldS != null) oldS.Dispose(); } catch { }
            }
            catch (Exception ex)
            {
                swLog.Error("PulseBeep.Rebuild", ex);
            }
        }

        // nowMs is the caller's wall-clock time in milliseconds.
        public void Update(int bpm, bool live, long nowMs)
        {
            if (builtVersion != ParamVersion) Rebuild();

            if (lastMs == 0) lastMs = nowMs; // first tick: no measured interval yet
            double dt = (double)(nowMs - lastMs);
            lastMs = nowMs;
            if (dt <= 0) return;
            if (dt > 500) dt = 500; // one short hiccup, not an hour of catch-up beeping

            // low-pass the bpm so the audible tempo ramps through intermediate
            // values instead of stepping
            int measuredB = bpm;
            // Clamped to 40–195 bpm, so a zero reading can't stop the phase from advancing and a
            // wild one can't race the beep.
            if (measuredB < 40) measuredB = 40;
            if (measuredB > 195) measuredB = 195;
            // Exponential smoothing: each tick closes the fraction dt/SmoothTauMs of the gap,
            // capped at 1. With tau 400 ms, a 50 ms tick and a jump from 72 to 120, it moves 48 ×
            // 0.125 = 6 to 78; Max(1, …) keeps a tau of 0 from dividing by zero.
            smoothBpm += (measuredB - smoothBpm) * Math.Min(1.0, dt / Math.Max(1, SmoothTauMs));

            // Smoothing still runs while silent, so the tempo is current when sound resumes;
            // resetting phase puts the first beep after that a full beat away.
            if (!live || Muted || player == null) { phase = 0; return; }

            // At 72 bpm the phase gains 1.2 per second, giving a beat every 833 ms; a 50 ms tick
            // adds 0.06.
            phase += smoothBpm / 60.0 * (dt / 1000.0);
            // at most one beep per tick; keep only the fractional remainder
            if (phase >= 1.0) { phase -= Math.Floor(phase); Beep(); }
        }

        private void Beep()
        {
            // Stop before Play restarts the clip if the previous beep is still sounding.
            try { player.Stop(); player.Play(); }
            catch (Exception ex) { swLog.Error("PulseBeep.Beep", ex); }
        }

        public void Dispose()
        {
            try { if (player != null) player.Stop(); } catch { }
            // Only this instance's player and stream are released; the static tuning values stay
            // as they are.
            try { if (wavStream != null) wavStream.Dispose(); } catch { }
        }

        // plays one beep right now, bypassing the bpm-driven schedule - for the
        // Pulse Sound Tuning form's live preview
        public static void TestBeep()
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(BuildBeepWav()))
                using (SoundPlayer p = new SoundPlayer(ms))
                {
                    p.Load();
                    p.PlaySync();
                }
            }
            catch (Exception ex) { swLog.Error("PulseBeep.TestBeep", ex); }
        }

        // one soft sine beep with a fast attack/decay envelope, built in code
        // rather than loaded from disk
        private static byte[] BuildBeepWav()
        {
            // The default 90 ms gives 22050 × 0.09 = 1984.5, truncated to 1984 samples.
            double lenSec = Math.Max(0.02, Math.Min(0.5, BeepLenMs / 1000.0));
            int n = (int)(22050 * lenSec);
            short[] samples = new short[n];
            double freq = BeepFreqHz;
            double volume = Math.Max(0, Math.Min(1, BeepVolume));
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / 22050;
                // Rises linearly over the first 4 ms, then decays with a 35 ms time constant; at
                // 90 ms the envelope is down to exp(-90/35), about 8 %.
                double env = Math.Min(1.0, t / 0.004) * Math.Exp(-t / 0.035);
                double s = Math.Sin(2 * Math.PI * freq * t) * env;
                // Sine, envelope and volume are each at most 1, so samples stay within ±32767.
                samples[i] = (short)(s * volume * 32767);
            }

            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                int dataSize = n * 2;
                bw.Write(new byte[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
                // The RIFF size counts everything after this field: 36 header bytes plus the
                // sample data.
                bw.Write(36 + dataSize);
                bw.Write(new byte[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
                bw.Write(new byte[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
                bw.Write(16);
                bw.Write((short)1); // PCM
                bw.Write((short)1); // mono
                bw.Write(22050);
                // Byte rate: 22050 samples per second × 2 bytes per mono 16-bit sample.
                bw.Write(44100);
                // Block align: 2 bytes per sample frame.
                bw.Write((short)2);
                bw.Write((short)16);
                bw.Write(new byte[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
                bw.Write(dataSize);
                foreach (short s in samples) bw.Write(s);
                bw.Flush();
                return ms.ToArray();
            }
        }
    }
}
