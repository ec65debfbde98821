/*
 * STAND-IN for the USB polygraph sensor box (a device, not rebuilt here). It presents itself as
 * the Military Edition (VID 1A86, PID E6E0) and answers the "send data" command (0x1F) with a
 * 64-byte report in that model's layout: offset 1, then pulse (bpm), skin and breath as
 * little-endian 16-bit values. The readings are computed from the time since the box was
 * plugged in: a heart rate that wanders around 74 bpm, a breathing wave of about 15 breaths a
 * minute and a slowly drifting skin level, each with some noise, so the program's own parsing,
 * scaling, drawing and recording do the real work.
 */
using System;
using System.Diagnostics;

namespace Pelrerio.Libs
{
    public static class SimulatedPolygraphBox
    {
        public const int VendorID = 0x1A86, ProductID = 0xE6E0;
        public const int ReportLength = 64;
        /// <summary>Pull the cord out (false) or plug it back in (true).</summary>
        public static bool Plugged = true;

        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly Random noise = new Random();
        private static double skinLevel = 1700;
        private static byte lastCommand;

        public static void Write(byte command) { lastCommand = command; }

        /// <summary>The report answering the last command, or null when unplugged.</summary>
        public static byte[] Read()
        {
            if (!Plugged) return null;
            byte[] r = new byte[ReportLength];
            if (lastCommand != 0x1F) return r;
            double t = clock.Elapsed.TotalSeconds;
            int pulse = (int)Math.Round(74 + 6 * Math.Sin(t * 0.21) + (noise.NextDouble() - 0.5) * 3);
            int breath = (int)Math.Round(2650 + 600 * Math.Sin(t * 2 * Math.PI / 4.2) + (noise.NextDouble() - 0.5) * 40);
            skinLevel = Math.Max(300, Math.Min(2900, skinLevel + (noise.NextDouble() - 0.5) * 12));
            int skin = (int)Math.Round(skinLevel + 60 * Math.Sin(t * 0.7));
            Put(r, 3, pulse);
            Put(r, 5, skin);
            Put(r, 7, breath);
            return r;
        }

        private static void Put(byte[] r, int at, int v)
        {
            r[at] = (byte)(v & 0xFF);
            r[at + 1] = (byte)((v >> 8) & 0xFF);
        }
    }
}
