/*
 * Declares the exam verdict enum, whose default value is None, and the struct that holds one
 * moment's readings.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace USBPolygraph2.UI {
    public enum SessionResult { None, Truthful, Deceptive, Inconclusive }
    public struct SessionSample {
        public long TimeMs; public int Pulse, Skin, Breath; public float Boost; public float Face; public bool FaceBlink;
    }
}
