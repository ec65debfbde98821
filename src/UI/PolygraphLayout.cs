/*
 * Stores the scale factor K and the rectangle of each screen region for one view size; it does no
 * computing itself.
 */
using SkiaSharp;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// Holds every region rectangle for one polygraph view size.
    /// </summary>
    public class PolygraphLayout
    {
        public float K;

        public SKRect Header;
        public SKRect Graph;
        /// <summary>
        /// Allocated with three default, empty rectangles.
        /// </summary>
        public SKRect[] Readouts = new SKRect[3];
        public SKRect Prompt;
        public SKRect PromptButtons;
        public SKRect Slider;
        public SKRect Side;
        public SKRect Stress;
        public SKRect SideButtons;
        public SKRect Footer;
    }
}
