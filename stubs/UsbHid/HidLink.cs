/*
 * STAND-IN for the HID transport (the USB sensor box is a device, not rebuilt here). Open looks
 * for the simulated box among the vendor/product pairs it is given; WriteThenRead sends one
 * command byte and returns the box's report, or null once the box is unplugged.
 */
using System;
using System.Collections.Generic;

namespace Pelrerio.Libs
{
    public class HidLink
    {
        private bool open;
        /// <summary>Third item of the vendor/product tuple that matched, or -1.</summary>
        public int MatchedIndex = -1;

        public bool Open(List<Tuple<int, int, int>> devices)
        {
            open = false;
            MatchedIndex = -1;
            if (!SimulatedPolygraphBox.Plugged) return false;
            foreach (Tuple<int, int, int> d in devices)
            {
                if (d.Item1 == SimulatedPolygraphBox.VendorID && d.Item2 == SimulatedPolygraphBox.ProductID)
                {
                    MatchedIndex = d.Item3;
                    open = true;
                    break;
                }
            }
            return open;
        }

        public void Close() { open = false; }

        public byte[] WriteThenRead(byte command)
        {
            if (!open) return null;
            SimulatedPolygraphBox.Write(command);
            return SimulatedPolygraphBox.Read();
        }
    }
}
