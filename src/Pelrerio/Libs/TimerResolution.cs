/*
 * Asks Windows for a 1 ms timer resolution while the polygraph window polls, and gives it back
 * afterwards. Where winmm.dll is missing the calls are skipped and the default resolution stays.
 */
using System;
using System.Runtime.InteropServices;

namespace Pelrerio.Libs
{
    public static class TimerResolution
    {
        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint period);
        [DllImport("winmm.dll")]
        private static extern uint timeEndPeriod(uint period);

        public static void Begin()
        {
            try { timeBeginPeriod(1); } catch (Exception) { }
        }

        public static void End()
        {
            try { timeEndPeriod(1); } catch (Exception) { }
        }
    }
}
