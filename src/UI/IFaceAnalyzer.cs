/*
 * Defines ten facial tell identifiers and a disposable analyzer contract that offers a start call,
 * sampling by time, an availability flag and status text.
 */
using System;

namespace USBPolygraph2.UI {
    public enum FaceTellId {
        BlinkBurst, GazeAversion, SuppressedSmile, Contempt, FearFlash,
        EyeBlock, LipCompression, BrowFlash, Disgust, PullBack
    }
    public interface IFaceAnalyzer : IDisposable {
        bool Start();
        FaceSample Next(long timeMs);
        bool Available { get; }
        string Status { get; }
    }
}
