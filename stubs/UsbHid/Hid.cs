/*
 * STAND-IN for the Windows hid.dll / setupapi / kernel32 wrappers that swUSB calls (the USB
 * sensor box is a device, not rebuilt here). Reports go to and come from the simulated box.
 */
using System;

namespace Pelrerio.Libs
{
    public class Hid
    {
        public struct HIDP_CAPS
        {
            public short InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        }

        public HIDP_CAPS Capabilities = new HIDP_CAPS
        {
            InputReportByteLength = SimulatedPolygraphBox.ReportLength,
            OutputReportByteLength = SimulatedPolygraphBox.ReportLength,
            FeatureReportByteLength = SimulatedPolygraphBox.ReportLength
        };

        public static bool IsWindowsXpOrLater() { return Environment.OSVersion.Version >= new Version(5, 1); }

        public bool GetNumberOfInputBuffers(int hidHandle, ref int numberOfInputBuffers)
        {
            numberOfInputBuffers = 1;
            return true;
        }

        /// <summary>Sends buffer[2] to the box as its command byte.</summary>
        public class OutFeatureReport
        {
            public bool Write(byte[] buffer, int hidHandle)
            {
                if (!SimulatedPolygraphBox.Plugged) return false;
                SimulatedPolygraphBox.Write(buffer[2]);
                return true;
            }
        }

        public class OutputReportViaControlTransfer : OutFeatureReport { }

        /// <summary>Copies the box's report into buffer.</summary>
        public class InFeatureReport
        {
            public void Read(int readHandle, int hidHandle, ref bool myDeviceDetected, ref byte[] buffer, ref bool success)
            {
                byte[] r = SimulatedPolygraphBox.Read();
                myDeviceDetected = r != null;
                success = r != null;
                if (success) Array.Copy(r, buffer, Math.Min(r.Length, buffer.Length));
            }
        }

        public class InputReportViaControlTransfer : InFeatureReport { }
    }

    public class Debugging { }

    public class DeviceManagement
    {
        public bool StopReceivingDeviceNotifications(IntPtr deviceNotificationHandle) { return true; }
    }

    public static class FileIOApiDeclarations
    {
        public static bool CloseHandle(int handle) { return true; }
    }
}
