/*
 * Shows an unprocessed live check of the polygraph's pulse, breath and skin channels. AddSample is
 * called per packet and only appends timestamped readings from Form1.myPolygraph to rolling lists.
 * A 33 ms timer repaints independently, and paint reads the same device object again for the
 * status text and the per-card values. Each card draws a sparkline from the stored samples,
 * autoscaled per channel with the range eased between frames in scaleLo and scaleHi. All of this
 * runs on the UI thread; samples are timestamped by the panel's own Stopwatch, not by packet
 * timing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using SkiaSharp;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    /// <summary>Live view of the three sensors: a scrolling trace per channel, an activity ring and a device panel.
    /// It is deliberately RAW - no baselines, thresholds or test logic - so the operator can verify the hardware is
    /// producing a real signal. Every number shown comes straight from swPolyGraph.</summary>
    public class SensorCheckPanel : SkiaPanel
    {
        // --- Trace ---------------------------------------------------------
        private const double WindowMs = 12000;

        /// <summary>
        /// Shared time base for samples, the trace head and the spinning arc, so all three line up.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly List<double> times = new List<double>();
        /// <summary>
        /// One list per channel (pulse, breath, skin), each index-aligned with times; NaN marks a
        /// gap where the signal was not live.
        /// </summary>
        private readonly List<float>[] vals = { new List<float>(), new List<float>(), new List<float>() };
        /// <summary>
        /// NaN until a lane first has visible data, which makes drawSpark take the target range at
        /// once instead of easing towards it.
        /// </summary>
        private readonly float[] scaleLo = { float.NaN, float.NaN, float.NaN };
        private readonly float[] scaleHi = { float.NaN, float.NaN, float.NaN };

        // Spins on the clock alone, so no packet timing is needed for it to turn.
        private readonly Timer redraw = new Timer();

        public SensorCheckPanel()
        {
            BackColor = SpyTheme.WBg;
            PaintSurface += paint;

            // About 30 repaints a second, skipped while the panel is hidden.
            redraw.Interval = 33;
            redraw.Tick += delegate { if (Visible) Invalidate(); };
            redraw.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { redraw.Stop(); redraw.Dispose(); }
            base.Dispose(disposing);
        }

        /// <summary>Called once per packet; records the current raw sensor values. Nothing here updates the UI.</summary>
        public void AddSample()
        {
            swPolyGraph pg = Form1.myPolygraph;
            if (pg == null)
                return;

            bool live = pg.isSignalLive();
            double now = clock.Elapsed.TotalMilliseconds;
            times.Add(now);
            // A pulse reading of zero or below counts as no signal and is stored as NaN, which
            // breaks the trace.
            vals[0].Add(live && pg.lastPulse > 0 ? pg.lastPulse : float.NaN);
            vals[1].Add(live ? pg.lastBreath : float.NaN);
            // Skin is stored negated, so its trace runs the opposite way to the raw reading.
            vals[2].Add(live ? -pg.lastSkin : float.NaN);

            // A sample is dropped only when the one after it is older than 14 s; at now = 20000
            // that is before 6000, so one sample just left of the window stays for interpolation
            // and at least two always remain.
            int cut = 0;
            while (cut < times.Count - 2 && times[cut + 1] < now - WindowMs - 2000)
                cut++;
            if (cut > 0)
            {
                times.RemoveRange(0, cut);
                foreach (List<float> c in vals)
                    c.RemoveRange(0, cut);
            }
        }

        private void paint(object sender, SkiaPaintEventArgs e)
        {
            SKCanvas c = e.Canvas;
            c.Clear(SpyTheme.Bg);

            float h = e.Height;
            float w = e.Width;
            // Scale factor for all sizes, h / 250 clamped to 0.7..1.4; a 500 px tall panel gives
            // 1.4 and a 150 px one 0.7.
            float k = Math.Max(0.7f, Math.Min(1.4f, h / 250f));
            swPolyGraph pg = Form1.myPolygraph;
            bool live = pg != null && pg.isSignalLive();

            // The left column holds the meter and the device details.
            float column = Math.Min(330 * k, w * 0.38f);
            SKRect left = new SKRect(0.5f, 0.5f, column, h - 0.5f);
            SpyTheme.DrawPanel(c, left, SpyTheme.Panel, SpyTheme.Border, 8 * k);

            // Without a live signal the status colour alternates every 500 ms between full and
            // alpha 120, giving a blink.
            SKColor col = live ? SpyTheme.Truth : (Environment.TickCount / 500 % 2 == 0 ? SpyTheme.Inconclusive : SpyTheme.WithAlpha(SpyTheme.Inconclusive, 120));
            float cx = left.MidX;
            float cy = left.Top + left.Height * 0.38f;
            float outer = Math.Min(left.Width, left.Height) * 0.22f;

            // Meter faces: an outer ring and a dashed inner ring.
            using (SKPaint ring = SpyTheme.MakeStroke(SpyTheme.Border, 1))
                c.DrawCircle(cx, cy, outer, ring);
            using (SKPaint trail = SpyTheme.MakeStroke(SpyTheme.GridMajor, 1))
            using (SKPathEffect dash = SKPathEffect.CreateDash(new[] { 3 * k, 5 * k }, 0))
            {
                trail.PathEffect = dash;
                c.DrawCircle(cx, cy, outer * 0.72f, trail);
            }

            // A quarter arc that turns with the clock, so the view visibly runs even between packets.
            float sweptDeg = (float)(clock.Elapsed.TotalMilliseconds / 8 % 360);
            using (SKPaint arc = SpyTheme.MakeStroke(live ? SpyTheme.Truth : SpyTheme.Cyan, 2.5f * k))
            using (SKPath q = new SKPath())
            {
                q.AddArc(new SKRect(cx - outer, cy - outer, cx + outer, cy + outer), sweptDeg, 90f);
                c.DrawPath(q, arc);
            }

            // --- The device, with one dot per channel --------------------
            SKRect node = new SKRect(cx - outer * 0.45f, cy - outer * 0.3f, cx + outer * 0.45f, cy + outer * 0.3f);
            SpyTheme.DrawPanel(c, node, new SKColor(7, 17, 28), live ? SpyTheme.Truth : SpyTheme.Cyan, 4 * k);
            SpyTheme.DrawGlowDot(c, node.Left + node.Width * 0.25f, node.MidY, 2.6f * k, SpyTheme.Pulse, true);
            SpyTheme.DrawGlowDot(c, node.MidX, node.MidY, 2.6f * k, SpyTheme.Breath, true);
            SpyTheme.DrawGlowDot(c, node.Left + node.Width * 0.75f, node.MidY, 2.6f * k, SpyTheme.Sweat, true);

            // --- Device status (bottom) ----------------------------------
            using (SKPaint tiny = SpyTheme.MakeText(SpyTheme.Mono, 10.5f * k, SpyTheme.TextMuted))
                SpyTheme.DrawText(c, UiText.T("DEVICE_STATUS"), cx, left.Bottom - 62 * k, tiny, 1);

            using (SKPaint main = SpyTheme.MakeText(SpyTheme.SansBold, 17f * k, col))
            {
                string txt = live ? UiText.T("POLY_CONNECTED") : UiText.T("POLY_SEARCHING");
                SpyTheme.DrawText(c, SpyTheme.Ellipsize(txt, main, left.Width - 20 * k), cx, left.Bottom - 38 * k, main, 1);
            }
            if (live)
            {
                using (SKPaint sub = SpyTheme.MakeText(SpyTheme.Mono, 10.5f * k, SpyTheme.TextDim))
                {
                    string ed = pg.nDeviceConnectedIndex == 0 ? "MILITARY EDITION  -  1A86:E6E0" : "POLICE EDITION  -  1130:0701";
                    SpyTheme.DrawText(c, ed, cx, left.Bottom - 18 * k, sub, 1);
                }
            }

            // --- Three channel cards (right) -------------------------
            float x0 = column + 16 * k;
            float gap = 10 * k;
            // Three cards with two gaps fill the height exactly.
            float cardH = (h - gap * 2) / 3f;
            string[] nm = { UiText.T("PULSE"), UiText.T("BREATH"), UiText.T("SWEAT") };
            SKColor[] cols = { SpyTheme.Pulse, SpyTheme.Breath, SpyTheme.Sweat };

            for (int i = 0; i < 3; i++)
            {
                SKRect card = new SKRect(x0, i * (cardH + gap) + 0.5f, w - 0.5f, i * (cardH + gap) + cardH);
                SpyTheme.DrawPanel(c, card, SpyTheme.PanelDeep, SpyTheme.Border, 8 * k);

                string val;
                bool good = live;
                if (!live)
                    val = UiText.T("NO_SIGNAL");
                else if (i == 0)
                {
                    bool hasRate;
                    // Pulse shows a bpm figure only when GetPulseText reports a rate; a positive
                    // reading without a rate shows the plain signal-OK text.
                    string rate = pg.GetPulseText(pg.lastPulse, out hasRate);
                    good = pg.lastPulse > 0;
                    val = good ? (hasRate ? rate + " bpm" : UiText.T("SIGNAL_OK")) : UiText.T("NO_SIGNAL");
                }
                else if (i == 1) val = ((int)pg.GetBreathPercent(pg.lastBreath)) + "%";
                else val = ((int)pg.GetSkinPercent(pg.lastSkin)) + "%";

                SpyTheme.DrawGlowDot(c, card.Left + 18 * k, card.MidY, 4.5f * k, good ? SpyTheme.Truth : SpyTheme.Lie, true);

                using (SKPaint n = SpyTheme.MakeText(SpyTheme.MonoBold, 13f * k, cols[i]))
                    c.DrawText(nm[i], card.Left + 34 * k, card.MidY + 5 * k, n);

                float valW;
                using (SKPaint vp = SpyTheme.MakeText(SpyTheme.MonoBold, 14f * k, good ? SpyTheme.Truth : SpyTheme.Lie))
                    valW = SpyTheme.DrawText(c, val, card.Right - 16 * k, card.MidY + 5 * k, vp, 2);

                // Fill the space between the label and the value.
                float sl = card.Left + 190 * k;
                float sr = card.Right - 32 * k - valW;
                // The trace is skipped when less than 30k of room is left.
                if (sr - sl > 30 * k)
                    drawSpark(c, i, new SKRect(sl, card.Top + 10 * k, sr, card.Bottom - 10 * k), cols[i], k);
            }
        }

        private void drawSpark(SKCanvas c, int lane, SKRect r, SKColor col, float k)
        {
            List<float> v = vals[lane];
            int count = times.Count;
            if (count < 2)
                return;

            // The trace head lags the clock by 1.6 poll intervals plus 40 ms, capped at 440 ms;
            // with PollIntervalMs 100 it is 200 ms, so the right edge usually has a later sample
            // to interpolate towards.
            double pacing = Math.Min(250, swPolyGraph.PollIntervalMs);
            double headV = clock.Elapsed.TotalMilliseconds - (pacing * 1.6 + 40);
            // headT equals headV, so the head instant lands exactly on r.Right.
            double headT = headV;
            // Pixels per millisecond; a 600 px rect over 12000 ms gives 0.05.
            double scale = r.Width / WindowMs;
            float lo = float.MaxValue, hi = float.MinValue;
            for (int i = 0; i < count; i++)
            {
                // Autoscale on the samples inside the visible window.
                if (float.IsNaN(v[i]) || times[i] < headV - WindowMs)
                    continue;
                if (v[i] < lo) lo = v[i];
                if (v[i] > hi) hi = v[i];
            }
            // Nothing non-NaN inside the window means no trace is drawn at all.
            if (lo == float.MaxValue)
                return;

            float mid = (lo + hi) / 2;
            // The wanted range is the data span padded by 30%, with at least 10 on each side; lo
            // 40 and hi 60 gives 37..63.
            float half = Math.Max((hi - lo) / 2, 10) * 1.3f;
            float wantLo = mid - half;
            float wantHi = mid + half;
            if (float.IsNaN(scaleLo[lane]))
            {
                scaleLo[lane] = wantLo;
                scaleHi[lane] = wantHi;
            }
            // Each frame moves the shown range 8% towards the wanted one, so sudden level changes
            // rescale smoothly; the span stays positive because the wanted span is at least 26.
            scaleLo[lane] += (wantLo - scaleLo[lane]) * 0.08f;
            scaleHi[lane] += (wantHi - scaleHi[lane]) * 0.08f;
            lo = scaleLo[lane];
            hi = scaleHi[lane];

            c.Save();
            // The clip keeps the halo and the line, including points before the left edge, inside
            // the card's trace area.
            c.ClipRect(r, SKClipOperation.Intersect);
            using (SKPath path = new SKPath())
            {
                bool pen = false;
                // One point per 2k pixels, expressed in ms; with k = 1 and scale 0.05 that is 40
                // ms.
                double step = 2 * k / scale;
                int j = 0;
                // Points sit on whole multiples of step rather than being offset from the head, so
                // successive frames sample the same instants; the start is the later of the first
                // sample and one step before the window.
                for (long n = (long)Math.Ceiling(Math.Max(times[0], headV - WindowMs - step) / step); ; n++)
                {
                    double t = n * step;
                    if (t > headV)
                        break;
                    float x = (float)(r.Right - (headT - t) * scale);
                    // j only moves forward because t only grows, so each sample is passed once per
                    // frame.
                    while (j + 1 < count && times[j + 1] <= t)
                        j++;
                    // With no later sample to interpolate towards, the path stops short of the
                    // head.
                    if (j + 1 >= count)
                        break;

                    // Max(1, …) prevents division by zero when two samples share a timestamp.
                    double f = (t - times[j]) / Math.Max(1, times[j + 1] - times[j]);
                    float a = v[j];
                    float b = v[j + 1];
                    // A NaN at either end lifts the pen, so the next valid point starts a new
                    // segment instead of bridging the gap.
                    if (float.IsNaN(a) || float.IsNaN(b)) { pen = false; continue; }

                    float av = (float)(a + (b - a) * f);
                    float y = r.Bottom - (av - lo) / (hi - lo) * r.Height;
                    if (!pen) { path.MoveTo(x, y); pen = true; }
                    else path.LineTo(x, y);
                }
                // A wide translucent stroke is drawn first and the thin line over it, giving a
                // glow.
                using (SKPaint halo = SpyTheme.MakeStroke(SpyTheme.WithAlpha(col, 60), 6 * k))
                    c.DrawPath(path, halo);
                using (SKPaint pn = SpyTheme.MakeStroke(col, 2 * k))
                    c.DrawPath(path, pn);
            }
            c.Restore();
        }
    }
}
