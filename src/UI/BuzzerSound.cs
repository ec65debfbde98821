/*
 * Builds an alarm tone as an in-memory 16-bit mono WAV on the first Play and replays it through
 * one cached SoundPlayer. Any failure is logged and the system Hand sound is played instead.
 */
using Pelrerio.Libs;
using System;
using System.IO;
using System.Media;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// A square + sine "alarm" tone, synthesized as a WAV and played through
    /// System.Media.SoundPlayer - no asset files needed.
    /// </summary>
    public static class BuzzerSound
    {
        /// <summary>
        /// Created together on the first Play and kept for later calls, so the WAV is built only
        /// once.
        /// </summary>
        private static SoundPlayer player;
        private static MemoryStream wavStream;

        public static void Play()
        {
            try
            {
                if (player == null)
                {
                    wavStream = new MemoryStream(BuildWav());
                    player = new SoundPlayer(wavStream);
                    player.Load();
                }
                player.Stop();  // restart cleanly if retriggered mid-buzz
                player.Play();
            }
            catch (Exception ex)
            {
                // fall back to the system Hand sound if the synth path fails
                swLog.Error("BuzzerSound.Play", ex);
                // A failure of the fallback sound is ignored, so Play never throws.
                try { SystemSounds.Hand.Play(); } catch { }
            }
        }

        private static byte[] BuildWav()
        {
            const int sampleRate = 22050;
            const double duration = 0.8;
            // 22050 * 0.8 gives 17640 samples.
            int count = (int)(sampleRate * duration);
            short[] samples = new short[count];
	           // Low-pitched, quaking three-tone alarm (~110/116.5/55 Hz) with gentle onset/decay envelope, kept below full scale.
            const double f1 = 110.0, f2 = 116.5, fLow = 55.0;  // low-pitched, quaking alarm
            for (int i = 0; i < count; i++)
            {
                double t = i / (double)sampleRate;
                double square = Math.Sign(Math.Sin(2 * Math.PI * f1 * t));
                double square2 = Math.Sign(Math.Sin(2 * Math.PI * f2 * t));
                double sine = Math.Sin(2 * Math.PI * fLow * t);
                // The weights add up to 1, so the mix stays within ±1; the two square waves 6.5 Hz
                // apart beat against each other.
                double tone = 0.38 * square + 0.38 * square2 + 0.24 * sine;
                double env = 1.0;
                double onset = 0.01;              // short soft onset, no click
                double decay = 0.12;              // long smooth decay -> no end click
                // Linear rise over the first 10 ms, about 220 samples, and linear fall over the
                // last 120 ms.
                if (t < onset) env = t / onset;
                else if (t > duration - decay) env = Math.Max(0, (duration - t) / decay);
                // With the 0.55 factor the peak is about 18021, well under 32767.
                samples[i] = (short)(tone * env * 0.55 * short.MaxValue);
            }
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                // 17640 samples of 2 bytes give 35280 data bytes.
                int dataSize = count * 2;
                bw.Write(new byte[] { 0x52, 0x49, 0x46, 0x46 });   // "RIFF"
                // 36 covers the bytes after this field up to the data, so the RIFF size here is
                // 35316.
                bw.Write(36 + dataSize);
                bw.Write(new byte[] { 0x57, 0x41, 0x56, 0x45 });   // "WAVE"
                bw.Write(new byte[] { 0x66, 0x6d, 0x74, 0x20 });   // "fmt "
                bw.Write(16);
                bw.Write((short)1);                // PCM
                bw.Write((short)1);                // mono
                bw.Write(sampleRate);
                bw.Write(sampleRate * 2);          // byte rate
                bw.Write((short)2);                // block align
                bw.Write((short)16);               // bits per sample
                bw.Write(new byte[] { 0x64, 0x61, 0x74, 0x61 });   // "data"
                bw.Write(dataSize);
                foreach (short s in samples) bw.Write(s);
                bw.Flush();
                return ms.ToArray();
            }
        }
    }
}
