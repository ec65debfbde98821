/*
 * Renders the live and review screens of an exam onto a Skia canvas, reading device samples and
 * events from the shared polygraph object and exam progress from the owning form. Each paint
 * recomputes the layout from a size factor, then draws the header, the graph, the prompt, the side
 * column (gauge and readouts, or the review verdict), the question timeline, and finally any
 * toast, movie-mode menu or diagnostics panel on top. DrawGraph fixes the frame's head time, head
 * x and pixels per millisecond before it draws bands, traces and events, and every time-to-x
 * conversion reads those three fields. OnPollTick, which the owner calls, extends the per-sample
 * heartbeat phase and eases the stress value the gauge shows. Timings of each paint section feed
 * the diagnostics panel and, with the inherited frame average, an automatic switch between full
 * and lite glow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SkiaSharp;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// The polygraph instrument screen: three physiology traces with a
    /// fixed scale per lane and the overlays of the exam — Q/C tags,
    /// answer lines, body-language/buzzer markers, the stress gauge and
    /// readouts, the question timeline and the review side panel.
    /// </summary>
    public class PolygraphView : SkiaPanel
    {
        /// <summary>
        /// The owning form supplies every piece of exam state read while painting: review and pause
        /// flags, exam data, review index, prompt text, answer words and the overlay toggles.
        /// </summary>
        private readonly PolygraphForm form;

        /// <summary>
        /// Counters for the glow adaptation in OnPaintSurface: consecutive slow paints, consecutive
        /// fast paints, and how many times full glow has been restored. Restores stop after three.
        /// </summary>
        private int slowFrames, fastFrames, stepUpTries;

        /// <summary>The fixed value range of each lane.</summary>
        private const float PulseScaleMin = 50, PulseScaleMax = 450;
        /// <summary>
        /// The breath lane range is in raw breath units plus breath noise, the value RawValue
        /// returns for lane 1.
        /// </summary>
        private const float ChestScaleMin = 1850, ChestScaleMax = 3450;
        /// <summary>
        /// The sweat range is negative because RawValue negates skin readings, so -3100..-100
        /// covers skin plus noise from 100 to 3100, with larger readings drawn lower.
        /// </summary>
        private const float SweatScaleMin = -3100, SweatScaleMax = -100;

        /// <summary>
        /// Extra stress added by BumpStress. UpdateStress adds it to the target while the signal is
        /// live and decays it by a factor of 0.93 per 500 ms in every case.
        /// </summary>
        private float stressBoost;

        /// <summary>
        /// The stress the target starts from before the signal terms are added, and the reference
        /// for the over/under-baseline line under the gauge.
        /// </summary>
        public const float BaselineStress = 35f;
        /// <summary>
        /// Seconds of history between the graph's left edge and the head line, which sits at 92% of
        /// the width. A 920 px graph gives 846.4 px / 75000 ms ≈ 0.0113 px per ms.
        /// </summary>
        public const float SecondsVisible = 75f;

        private string toastText;
        /// <summary>
        /// A TickCount deadline. DrawToast compares it by subtraction, so the test still holds when
        /// TickCount wraps past int.MaxValue.
        /// </summary>
        private int toastUntil;

        /// <summary>
        /// Exponentially smoothed milliseconds per paint section, kept by Section and printed in
        /// the diagnostics panel.
        /// </summary>
        private double msHeader, msGraph, msSide, msTimeline, msBg, msBands, msLines;

        /// <summary>
        /// The time at the head line for the current frame, in the same clock as the samples'
        /// tActive.
        /// </summary>
        private double frameT;
        /// <summary>
        /// Pixel x of the head line, 92% of the way across the graph.
        /// </summary>
        private float frameHeadX;
        /// <summary>
        /// Horizontal scale of the current frame. XAtTime reads it together with frameT and
        /// frameHeadX, so those three must be set before anything is placed by time.
        /// </summary>
        private float framePxPerMs;

        /// <summary>
        /// Cached image of the graph background (panel, grid, lane lines, scanlines, vignette),
        /// rebuilt only when the graph size or scale changes.
        /// </summary>
        private SKImage underlay;
        /// <summary>
        /// Released together with the underlay in DisposeLayers.
        /// </summary>
        private SKImage overlay;

        /// <summary>
        /// Read through to the application's single polygraph instance on every access. It can be
        /// null, so the entry points that paint or poll check it first.
        /// </summary>
        private swPolyGraph poly
        {
            get { return Form1.myPolygraph; }
        }

        /// <summary>
        /// True only at full glow. Setting it picks full (2) or lite (1), and the frame-time check
        /// in OnPaintSurface may change GlowLevel again afterwards.
        /// </summary>
        public bool Effects
        {
            get { return GlowLevel >= 2; }
            set { GlowLevel = value ? 2 : 1; }
        }

        /// <summary>
        /// The layout from the most recent paint. It is replaced on every paint so other code can
        /// read the rectangles of the frame last drawn.
        /// </summary>
        public PolygraphLayout Geometry = new PolygraphLayout();

        /// <summary>
        /// 2 = full glow with blurred passes. 1 = lite, which skips the blurs and gives
        /// DrawGlowLine a wide translucent stroke instead.
        /// </summary>
        public int GlowLevel = 2;

        /// <summary>
        /// One scale per lane in drawing order: pulse, breath, sweat. The argument is each scale's
        /// minimum span, but DrawGraph overwrites Min and Max with the fixed constants on every
        /// frame.
        /// </summary>
        private readonly LaneScale[] lanes =
        {
            new LaneScale(20),
            new LaneScale(80),
            new LaneScale(80),
        };

        /// <summary>
        /// The smoothed stress shown by the gauge. Each UpdateStress call moves it part of the way
        /// toward stressTarget.
        /// </summary>
        public float Stress = 30f;

        /// <summary>
        /// The value Stress eases toward, recomputed on each poll tick and clamped to 3..97 while
        /// the signal is live.
        /// </summary>
        private float stressTarget = 30f;

        /// <summary>
        /// Cumulative heartbeat phase, one entry per sample in poly.data and in the same order. The
        /// whole-number part counts beats and the fraction positions each point inside Beat's
        /// waveform.
        /// </summary>
        private readonly List<double> beatPhase = new List<double>();

        /// <summary>
        /// Pixel size and scale the cached underlay was built for. -1 forces a build on the first
        /// paint.
        /// </summary>
        private int layerW = -1, layerH = -1;
        private float layerK = -1f;

        /// <summary>
        /// Painting happens only through the PaintSurface event hooked here. The form reference is
        /// kept for the whole life of the view.
        /// </summary>
        public PolygraphView(PolygraphForm form)
        {
            this.form = form;
            BackColor = SpyTheme.WBg;
            PaintSurface += OnPaintSurface;
        }

        /// <summary>
        /// Every rectangle is derived from one size factor k, so the screen keeps its proportions
        /// at any window size. The graph and the prompt share the column left of the side panel,
        /// and the footer timeline spans the full width.
        /// </summary>
        public PolygraphLayout ComputeLayout(int w, int h)
        {
            PolygraphLayout L = new PolygraphLayout();
            // k fits a 1440x900 design into the window by its tighter axis and is clamped to
            // 0.55..1.8. Example: 1920x1080 gives min(1.333, 1.2) = 1.2, so the header is 72 px
            // tall and the side column 336 px wide.
            float k = Math.Min(w / 1440f, h / 900f);
            if (k < 0.55f) k = 0.55f;
            if (k > 1.8f) k = 1.8f;
            L.K = k;
            float margin = 24 * k;
            float gap = 14 * k;
            float headerH = 60 * k;
            float footerH = 92 * k;
            float promptH = 100 * k;
            float sideW = 280 * k;
            L.Header = new SKRect(0, 0, w, headerH);
            L.Footer = new SKRect(margin, h - footerH + 12 * k, w - margin, h - 16 * k);
            float top = headerH + 16 * k;
            float bottom = L.Footer.Top - gap;
            float sideLeft = w - margin - sideW;
            L.Side = new SKRect(sideLeft, top, w - margin, bottom);
            // The prompt is pinned to the bottom of the content area, and the graph takes whatever
            // height is left above it, minus one gap.
            L.Prompt = new SKRect(margin, bottom - promptH, sideLeft - 16 * k, bottom);
            L.Graph = new SKRect(margin, top, sideLeft - 16 * k, L.Prompt.Top - gap);
            float buttonW = 120 * k;
            float buttonH = 52 * k;
            // Room for two buttons of 120*k with a 10*k gap between them, right-aligned 18*k
            // inside the prompt and vertically centred on it.
            L.PromptButtons = new SKRect(L.Prompt.Right - 18 * k - (buttonW * 2 + 10 * k), L.Prompt.MidY - buttonH / 2,
                                         L.Prompt.Right - 18 * k, L.Prompt.MidY + buttonH / 2);
            L.Slider = new SKRect(L.Prompt.Left + 18 * k, L.Prompt.Bottom - 40 * k, L.Prompt.Right - 18 * k, L.Prompt.Bottom - 6 * k);
            float y = top;
            // The stress panel is 250*k tall, but never more than 36% of the side column's height
            // on short windows.
            float stressH = Math.Min(250 * k, (bottom - top) * 0.36f);
            L.Stress = new SKRect(sideLeft, y, w - margin, y + stressH);
            y += stressH + 12 * k;
            float readoutH = 54 * k;
            // Three readout rows are stacked under the gauge. The side buttons area takes whatever
            // height remains down to the content bottom.
            for (int i = 0; i < 3; i++)
            {
                L.Readouts[i] = new SKRect(sideLeft, y, w - margin, y + readoutH);
                y += readoutH + 10 * k;
            }
            L.SideButtons = new SKRect(sideLeft, y + 4 * k, w - margin, bottom);
            return L;
        }

        /// <summary>
        /// With no device object there is nothing to integrate. Otherwise beat phases are brought
        /// up to the current sample count before stress is re-eased.
        /// </summary>
        public void OnPollTick(bool analyzingExamQuestion)
        {
            if (poly == null) return;
            ExtendBeatPhase();
            UpdateStress(analyzingExamQuestion);
        }

        /// <summary>
        /// The toast stays visible for 2.5 s from this call. A new call replaces the text and
        /// restarts the timer.
        /// </summary>
        public void ShowToast(string text)
        {
            toastText = text;
            toastUntil = Environment.TickCount + 2500;
        }

        private void DrawToast(SKCanvas c, PolygraphLayout L)
        {
            // Nothing shows before the first ShowToast call. After that the toast disappears once
            // TickCount passes the deadline.
            if (toastText == null || Environment.TickCount - toastUntil > 0) return;
            float k = L.K;
            SKRect g = L.Graph;
            using (SKPaint f = SpyTheme.MakeText(SpyTheme.MonoBold, 18 * k, SpyTheme.Cyan))
            {
                float w = f.MeasureText(toastText);
                // The box is centred horizontally in the graph near its top, 20*k wider than the
                // text on each side.
                SKRect r = new SKRect(g.MidX - w / 2 - 20 * k, g.Top + 60 * k, g.MidX + w / 2 + 20 * k, g.Top + 104 * k);
                SpyTheme.DrawPanel(c, r, new SKColor(0, 0, 0, 220), SpyTheme.Cyan, 6 * k);
                c.DrawText(toastText, g.MidX - w / 2, r.MidY + 6.5f * k, f);
            }
        }

        /// <summary>
        /// A centred panel listing six key bindings, followed by a bar that shows the movie boost.
        /// The three arrays are parallel and indexed together.
        /// </summary>
        private void DrawMovieMenu(SKCanvas c, PolygraphLayout L)
        {
            float k = L.K;
            SKRect g = L.Graph;
            string[] keys = { "↑", "↓", "X", "B", "CTRL+M", "ESC" };
            string[] acts = { UiText.T("MM_UP"), UiText.T("MM_DOWN"), UiText.T("KEY_X"), UiText.T("MM_B"), UiText.T("MM_TOGGLE"), UiText.T("MM_ESC") };
            SKColor[] cols = { SpyTheme.Lie, SpyTheme.Truth, SpyTheme.Buzzer, SpyTheme.BodyLanguage, SpyTheme.Cyan, SpyTheme.TextDim };
            float w = 470 * k;
            float rowH = 30 * k;
            // 70*k for the title and rule, one row per key, and 86*k for the level label, bar and
            // hint at the bottom.
            float h = 70 * k + rowH * keys.Length + 86 * k;
            SKRect panel = new SKRect(g.MidX - w / 2, g.MidY - h / 2, g.MidX + w / 2, g.MidY + h / 2);
            // The blurred halo is drawn first so the opaque panel sits on top of it, leaving only
            // a glow around the edge.
            if (Effects)
            {
                using (SKPaint gl = SpyTheme.MakeFill(SpyTheme.WithAlpha(SpyTheme.Cyan, 60)))
                {
                    gl.MaskFilter = SpyTheme.Blur(14 * k);
                    c.DrawRoundRect(panel, 10 * k, 10 * k, gl);
                }
            }
            SpyTheme.DrawPanel(c, panel, new SKColor(3, 6, 11, 245), SpyTheme.Cyan, 10 * k);
            using (SKPaint tp = SpyTheme.MakeText(SpyTheme.MonoBold, 18 * k, SpyTheme.Cyan))
                c.DrawText(UiText.T("MOVIE_MODE"), panel.Left + 22 * k, panel.Top + 36 * k, tp);
            using (SKPaint sep = SpyTheme.MakeStroke(SpyTheme.Border, 1))
                c.DrawLine(panel.Left + 22 * k, panel.Top + 52 * k, panel.Right - 22 * k, panel.Top + 52 * k, sep);
            float y = panel.Top + 70 * k + rowH * 0.5f;
            for (int i = 0; i < keys.Length; i++)
            {
                using (SKPaint kp = SpyTheme.MakeText(SpyTheme.MonoBold, 13 * k, cols[i]))
                {
                    float kw = System.Math.Max(34 * k, kp.MeasureText(keys[i]) + 16 * k);
                    SKRect badge = new SKRect(panel.Left + 22 * k, y - 12 * k, panel.Left + 22 * k + kw, y + 10 * k);
                    SpyTheme.DrawPanel(c, badge, SpyTheme.Header, SpyTheme.WithAlpha(cols[i], 180), 4 * k);
                    // The first two rows draw arrow shapes through DrawArrow instead of printing
                    // their key glyphs.
                    if (i < 2)
                        SpyTheme.DrawArrow(c, badge.MidX, badge.MidY, 5.5f * k, i == 0, cols[i]);
                    else
                        SpyTheme.DrawText(c, keys[i], badge.MidX, y + 4.5f * k, kp, 1);
                }
                using (SKPaint ap = SpyTheme.MakeText(SpyTheme.Sans, 15 * k, SpyTheme.Text))
                    c.DrawText(SpyTheme.Ellipsize(acts[i], ap, w - 140 * k), panel.Left + 120 * k, y + 5 * k, ap);
                y += rowH;
            }
            float barY = panel.Bottom - PulseScaleMin * k;
            using (SKPaint lp = SpyTheme.MakeText(SpyTheme.MonoBold, 11.5f * k, SpyTheme.TextDim))
                c.DrawText(UiText.T("MM_LEVEL"), panel.Left + 22 * k, barY - 10 * k, lp);
            SKRect track = new SKRect(panel.Left + 22 * k, barY, panel.Right - 22 * k, barY + 10 * k);
            using (SKPaint trackPaint = SpyTheme.MakeFill(new SKColor(14, 34, 54)))
                c.DrawRoundRect(track, 5 * k, 5 * k, trackPaint);
            // The bar grows from its centre: positive boost fills to the right in the lie colour,
            // negative to the left in the truth colour. A boost of 0.5 fills a quarter of the
            // track width right of centre.
            float mid = track.MidX;
            float target = (float)poly.MovieBoostTarget;
            float pos = (float)poly.MovieBoost;
            float fx = mid + pos * track.Width * 0.5f;
            SKColor boostCol = pos >= 0 ? SpyTheme.Lie : SpyTheme.Truth;
            using (SKPaint fill = SpyTheme.MakeFill(boostCol))
                c.DrawRoundRect(new SKRect(Math.Min(mid, fx), track.Top, Math.Max(mid, fx), track.Bottom), 5 * k, 5 * k, fill);
            using (SKPaint tick = SpyTheme.MakeStroke(SpyTheme.Text, 1.5f * k))
                c.DrawLine(mid, track.Top - 4 * k, mid, track.Bottom + 4 * k, tick);
            // The white tick marks MovieBoostTarget, while the fill shows the current MovieBoost,
            // so the two can differ on screen.
            float tx = mid + target * track.Width * 0.5f;
            using (SKPaint thumb = SpyTheme.MakeStroke(SKColors.White, 2 * k))
                c.DrawLine(tx, track.Top - 5 * k, tx, track.Bottom + 5 * k, thumb);
            // The label prints the target as a signed whole percent. A target of 0.25 reads
            // "+25%", a target of -0.1 reads "-10%".
            using (SKPaint vp = SpyTheme.MakeText(SpyTheme.MonoBold, 11.5f * k, boostCol))
                SpyTheme.DrawText(c, (target >= 0 ? "+" : "") + ((int)Math.Round(target * 100)) + "%", track.Right, barY - 10 * k, vp, 2);
            using (SKPaint hp = SpyTheme.MakeText(SpyTheme.Sans, 12 * k, SpyTheme.TextMuted))
                SpyTheme.DrawText(c, UiText.T("MM_HINT"), panel.MidX, panel.Bottom - 14 * k, hp, 1);
        }

        /// <summary>
        /// A monospaced text panel in the graph's top-right corner. Its width follows the longest
        /// line, and selected lines are recoloured when their figures cross alarm limits.
        /// </summary>
        private void DrawDiagnostics(SKCanvas c, PolygraphLayout L)
        {
            float k = L.K;
            var st = poly.stats;
            int target = swPolyGraph.PollIntervalMs;
            var lines = new[]
            {
                "USB DIAGNOSTICS            Ctrl+Up / Ctrl+Down = rate",
                "target rate     " + (1000 / target) + "/sec  (" + target + " ms)",
                "requests        " + st.RequestsPerSec.ToString("0.0") + "/sec",
                "reports         " + st.ReportsPerSec.ToString("0.0") + "/sec",
                "missed          " + st.MissedPct.ToString("0") + " %",
                "duplicate data  " + st.DuplicatePct.ToString("0") + " %",
                "usb call        avg " + st.UsbAvgMs.ToString("0.0") + " ms   max " + st.UsbMaxMs.ToString("0.0") + " ms",
                "sample spacing  " + poly.sampleIntervalMs.ToString("0") + " ms",
                "frame           " + AverageFrameMs.ToString("0.0") + " ms   glow " + (GlowLevel >= 2 ? "full" : "lite"),
                "  draw / copy   " + AverageDrawMs.ToString("0.0") + " ms / " + AverageBlitMs.ToString("0.0") + " ms   (" + Width + "x" + Height + ")",
                "  graph         " + msGraph.ToString("0.0") + " ms  (bg " + msBg.ToString("0.0") + "  bands " + msBands.ToString("0.0") + "  lines " + msLines.ToString("0.0") + ")",
                "  header/side/tl " + msHeader.ToString("0.0") + " / " + msSide.ToString("0.0") + " / " + msTimeline.ToString("0.0") + " ms",
                "samples         " + poly.data.Count + "   device " + (poly.nDeviceConnectedIndex == 0 ? "military" : "police"),
            };
            // Every line uses one paint whose colour is reset for each line, so a highlight never
            // carries over to the next line.
            using (SKPaint f = SpyTheme.MakeText(SpyTheme.Mono, 12 * k, SpyTheme.Text))
            {
                float lh = 17 * k, w = 0;
                // The panel is sized from the widest line measured at the current text size.
                foreach (var l in lines) w = Math.Max(w, f.MeasureText(l));
                SKRect panel = new SKRect(L.Graph.Right - w - 34 * k, L.Graph.Top + 34 * k, L.Graph.Right - 10 * k, L.Graph.Top + 34 * k + lh * lines.Length + 18 * k);
                SpyTheme.DrawPanel(c, panel, new SKColor(0, 0, 0, 225), SpyTheme.Cyan, 6 * k);
                float y = panel.Top + 12 * k + lh * 0.8f;
                for (int i = 0; i < lines.Length; i++)
                {
                    f.Color = i == 0 ? SpyTheme.Cyan : SpyTheme.Text;
                    if (i == 4 && st.MissedPct > 5) f.Color = SpyTheme.Lie;
                    if (i == 5 && st.DuplicatePct > 40) f.Color = SpyTheme.Inconclusive;
                    if (i == 6 && st.UsbAvgMs > target * 0.5) f.Color = SpyTheme.Lie;
                    c.DrawText(lines[i], panel.Left + 12 * k, y, f);
                    y += lh;
                }
            }
        }

        /// <summary>
        /// Converts a Stopwatch tick span to milliseconds and folds it into an exponential average
        /// weighted 0.1. The first measurement (average still 0) seeds it directly. Example: an
        /// average of 10 ms and a new 20 ms reading give 11 ms.
        /// </summary>
        private static void Section(ref double avg, long from, long to)
        {
            double one = (to - from) * 1000.0 / Stopwatch.Frequency;
            avg = avg <= 0 ? one : (avg * 0.9 + one * 0.1);
        }

        /// <summary>Adds to the smoothed stress, which then decays away — the movie key.</summary>
        public void BumpStress(float amount)
        {
            stressBoost += amount;
        }

        // ---- heartbeat kernel -----------------------------------------------

        /// <summary>
        /// Integrates the beat phase forward over the samples appended since the
        /// last call, at the recorded pulse and the recorded sample spacing.
        /// </summary>
        private void ExtendBeatPhase()
        {
            // Only the samples appended since the last call are processed, so repeated calls cost
            // nothing when no data has arrived.
            var data = poly.data;
            // A shorter data list means the recording was restarted, so the phases are rebuilt
            // from the first sample.
            if (data.Count < beatPhase.Count) { beatPhase.Clear(); }   // a new session, rebuild
            while (beatPhase.Count < data.Count)
            {
                int i = beatPhase.Count;
                double prev = i == 0 ? 0 : beatPhase[i - 1];
                int bpm = data[i].nPulse;
                // A pulse outside 40..180 (including 0 when there is no reading) advances the
                // phase at 75 bpm, so the waveform keeps moving.
                if (bpm < 40 || bpm > 180) bpm = 75;
                // The first sample has no predecessor and gets phase 0. Gaps are clamped to
                // 0..1000 ms so a backwards step or a long stall cannot jump the phase.
                double dt = i == 0 ? 0 : data[i].tActive - data[i - 1].tActive;
                if (dt < 0) dt = 0;
                if (dt > 1000) dt = 1000;
                // Phase grows 0.22 per 500 ms at 75 bpm, scaled linearly by pulse and elapsed
                // time. Example: 150 bpm over 250 ms adds 0.22 × 2 × 0.5 = 0.22.
                beatPhase.Add(prev + 0.22 * bpm / 75.0 * (dt / 500.0));
            }
        }

        /// <summary>
        /// Turns a duration into a sample count using the recorded sample spacing clamped to
        /// 20..2000 ms. 60 s at 100 ms spacing gives 600 samples, and the result is never below 2.
        /// </summary>
        private int SamplesFor(double seconds)
        {
            double sample = Math.Max(20, Math.Min(2000, poly.sampleIntervalMs));
            return Math.Max(2, (int)Math.Round(seconds * 1000 / sample));
        }

        /// <summary>
        /// The stress target is built from how far the recent pulse and skin readings sit from a
        /// baseline, plus breathing irregularity, the movie boost and an analysis bump. Stress then
        /// eases toward it.
        /// </summary>
        private void UpdateStress(bool analyzingExamQuestion)
        {
            var data = poly.data;
            int n60 = SamplesFor(60), n4 = SamplesFor(4), n2 = SamplesFor(2);
            // Without a live signal or with fewer than three samples, the target drifts. t·0.98 +
            // 0.5 has its fixed point at 25, so the target settles toward 25 from either side.
            if (!poly.isSignalLive() || data.Count < 3)
            {
                stressTarget = stressTarget * 0.98f + 0.5f;
            }
            else
            {
                float bp, bs;
                // The exam's recorded baseline is used once it is set and has a positive pulse.
                // Before then, the baseline is the mean of the last 60 s of samples.
                if (poly.bl_set && poly.bl_pulse_avg > 0) { bp = poly.bl_pulse_avg; bs = poly.bl_skin_avg; }
                else
                {
                    double sp = 0, ss = 0; int k = 0;
                    for (int i = Math.Max(0, data.Count - n60); i < data.Count; i++) { sp += data[i].nPulse; ss += data[i].nSkin; k++; }
                    bp = (float)(sp / k); bs = (float)(ss / k);
                }
                float cp = 0, cs = 0; int c = 0;
                // The current reading is the mean of the last 2 s of samples. UpdateStress is only
                // reached with at least three samples, so c is never zero.
                for (int i = Math.Max(0, data.Count - n2); i < data.Count; i++) { cp += data[i].nPulse; cs += data[i].nSkin; c++; }
                cp /= c; cs /= c;
                // Breath excursion: a rising spread is breathing turning irregular.
                float bmean = 0; int bc = 0;
                // Standard deviation of breath percent over the last 4 s. A steady breath trace
                // contributes almost nothing.
                for (int i = Math.Max(0, data.Count - n4); i < data.Count; i++) { bmean += poly.GetBreathPercent(data[i].nBreath); bc++; }
                bmean /= bc;
                float bvar = 0;
                for (int i = Math.Max(0, data.Count - n4); i < data.Count; i++) { float d = poly.GetBreathPercent(data[i].nBreath) - bmean; bvar += d * d; }
                float excursion = (float)Math.Sqrt(bvar / bc);

                // The pulse term counts only when both the current and baseline means are
                // plausible heart rates, so a missing pulse reading does not swing the gauge.
                float pulse = (cp >= 40 && cp <= 180 && bp >= 40 && bp <= 180) ? (cp - bp) : 0;
                float skin = poly.GetSkinPercent((int)cs) - poly.GetSkinPercent((int)bs);
                // Example: pulse 10 bpm over baseline, skin 5 points over, breath spread 4, no
                // boost: 35 + 16 + 6 + 3.2 = 60.2.
                float t = BaselineStress + 1.6f * pulse + 1.2f * skin
                        + 0.8f * excursion + stressBoost;
                // The movie boost shifts the target by up to 30 points per unit of boost, and an
                // exam question being analysed adds 8 more.
                t += (float)(30 * poly.MovieBoost);
                if (analyzingExamQuestion) t += 8;
                // Clamping to 3..97 keeps the gauge from resting fully empty or fully lit.
                stressTarget = Math.Max(3, Math.Min(97, t));
            }
            float dtMs = (float)Math.Max(20, Math.Min(2000, poly.sampleIntervalMs));
            // tFrame is the number of sample intervals in 500 ms. Raising a per-500-ms factor to
            // 1/tFrame spreads it over that many calls, so the easing speed holds at any sample
            // spacing when calls come once per sample interval.
            float tFrame = (float)(500.0 / dtMs);   // smoothing rates are per 500 ms frame
            stressBoost *= (float)Math.Pow(0.93, 1.0 / tFrame);
            // Example: 100 ms spacing gives tFrame = 5 and a = 0.75^0.2 ≈ 0.944. After five calls,
            // 75% of the original gap between Stress and the target remains.
            float a = (float)Math.Pow(0.75, 1.0 / tFrame);
            Stress = Stress * a + stressTarget * (1 - a);
        }

        // =====================================================================
        // Painting
        // =====================================================================

        private void OnPaintSurface(object sender, SkiaPaintEventArgs e)
        {
            SKCanvas c = e.Canvas;
            // Layout is recomputed on every paint, so window resizes need no separate handling.
            Geometry = ComputeLayout(e.Width, e.Height);
            PolygraphLayout L = Geometry;
            c.Clear(SpyTheme.Bg);
            // Timestamps bracket the header, the graph, the prompt plus side column (together as
            // msSide), and the timeline. The toast and the panels drawn after t4 are not timed.
            long t0 = Stopwatch.GetTimestamp();
            DrawHeader(c, L, e.Width);
            long t1 = Stopwatch.GetTimestamp();
            DrawGraph(c, L);
            long t2 = Stopwatch.GetTimestamp();
            DrawPrompt(c, L);
            // Review mode swaps the gauge and readouts for the verdict panel. The prompt is drawn
            // first in both modes.
            if (form.IsReview) DrawReviewSide(c, L);
            else DrawSide(c, L);
            long t3 = Stopwatch.GetTimestamp();
            DrawTimeline(c, L);
            long t4 = Stopwatch.GetTimestamp();
            Section(ref msHeader, t0, t1);
            Section(ref msGraph, t1, t2);
            Section(ref msSide, t2, t3);
            Section(ref msTimeline, t3, t4);
            // These are drawn last so they sit above every other part of the frame.
            DrawToast(c, L);
            // The movie menu needs both the form's toggle and the global movie mode.
            if (form.ShowMovieMenu && Form1.bMovieMode) DrawMovieMenu(c, L);
            if (form.ShowDiagnostics) DrawDiagnostics(c, L);

            // Drop to the lite glow while frames run slow, and try full glow
            // again a few times once they run fast.
            if (GlowLevel >= 2)
            {
                // More than 45 consecutive paints averaging over 28 ms drop to lite glow. Any
                // faster paint resets the run.
                if (AverageFrameMs > 28) slowFrames++; else slowFrames = 0;
                if (slowFrames > 45)
                {
                    GlowLevel = 1;
                    slowFrames = 0;
                    fastFrames = 0;
                    swLog.Info("PolygraphView: " + AverageFrameMs.ToString("0") + " ms/frame, switching to lite glow");
                }
            }
            else if (stepUpTries < 3)
            {
                if (AverageFrameMs < 11) fastFrames++; else fastFrames = 0;
                if (fastFrames > 180)
                {
                    GlowLevel = 2;
                    fastFrames = 0;
                    stepUpTries++;
                    swLog.Info("PolygraphView: " + AverageFrameMs.ToString("0") + " ms/frame, trying full glow again");
                }
            }
        }

        private void DrawHeader(SKCanvas c, PolygraphLayout L, int w)
        {
            float k = L.K;
            // The header background and its bottom rule span the full width w passed in, not only
            // L.Header.
            using (SKPaint bg = SpyTheme.MakeFill(SpyTheme.Header))
                c.DrawRect(L.Header, bg);
            using (SKPaint line = SpyTheme.MakeStroke(SpyTheme.Border, 1))
                c.DrawLine(0, L.Header.Bottom - 0.5f, w, L.Header.Bottom - 0.5f, line);
            float cy = L.Header.MidY;
            SpyTheme.DrawLogo(c, 24 * k, cy - 13 * k, 26 * k);
            using (SKPaint tp = SpyTheme.MakeText(SpyTheme.SansBold, 17 * k, SpyTheme.TextBright))
                SpyTheme.DrawText(c, "USB POLYGRAPH", 62 * k, cy - 2 * k, tp, 0);
            using (SKPaint sp = SpyTheme.MakeText(SpyTheme.Mono, 10.5f * k, SpyTheme.TextMuted))
                SpyTheme.DrawText(c, "BRAMEVEX®  //  " + UiText.T("APP_SUB"), 62 * k, cy + 14 * k, sp, 0);

            GameInfo gi = Form1.gameInfo;
            // Without game info every field prints blank. The subject carries an M or F suffix
            // from the sex flag.
            string caseName = gi != null ? gi.sCase : "";
            string subject = gi != null ? gi.sSubject + (gi.bIsMale ? " / M" : " / F") : "";
            string count = QuestionCountText();
            // The text fields start at 36% of the width, and each next field begins 36*k after the
            // previous one's wider line.
            float x = w * 0.36f;
            if (form.bOpenExam)
            {
                // An open exam shows only the subject field, with no case or question count.
                DrawHeaderField(c, k, x, cy, UiText.T("OPEN_EXAM"), subject.Length > 0 ? subject.ToUpper() : "");
            }
            else
            {
                x = DrawHeaderField(c, k, x, cy, UiText.T("CASE"), (caseName ?? "").ToUpper()) + 36 * k;
                x = DrawHeaderField(c, k, x, cy, UiText.T("SUBJECT"), (subject ?? "").ToUpper()) + 36 * k;
                DrawHeaderField(c, k, x, cy, UiText.T("QUESTION"), count);
            }

            // The right side is laid out from right to left: connection badge, then clock, then
            // the record state, each moving the right edge further left.
            float right = w - 24 * k;
            bool live = poly != null && poly.isSignalLive();
            string conn = live ? DeviceName() + "  " + UiText.T("CONNECTED") : UiText.T("NOT_CONNECTED");
            SKColor connCol = live ? SpyTheme.Truth : SpyTheme.Lie;
            using (SKPaint cp = SpyTheme.MakeText(SpyTheme.MonoBold, 12 * k, connCol))
            {
                float cw = cp.MeasureText(conn);
                SKRect badge = new SKRect(right - cw - 34 * k, cy - 14 * k, right, cy + 14 * k);
                SpyTheme.DrawPanel(c, badge, SpyTheme.WithAlpha(connCol, 18), SpyTheme.WithAlpha(connCol, 120), 4 * k);
                SpyTheme.DrawGlowDot(c, badge.Left + 14 * k, cy, 4 * k, connCol, Effects);
                c.DrawText(conn, badge.Left + 26 * k, cy + 4.5f * k, cp);
                right = badge.Left - 22 * k;
            }
            using (SKPaint clock = SpyTheme.MakeText(SpyTheme.Mono, 21 * k, SpyTheme.TextBright))
            {
                TimeSpan el = form.ExamElapsed;
                // Hours come from TotalHours, so runs past 24 hours keep counting. 1 h 2 min 3 s
                // prints "01:02:03".
                string time = ((int)el.TotalHours).ToString("00") + ":" + el.Minutes.ToString("00") + ":" + el.Seconds.ToString("00");
                right -= SpyTheme.DrawText(c, time, right, cy + 7 * k, clock, 2) + 22 * k;
            }

            string state;
            SKColor stateCol;
            bool blink;
            if (form.IsReview)
            {
                state = UiText.T("REVIEW");
                stateCol = SpyTheme.TextDim;
                blink = false;
            }
            else if (form.IsPaused)
            {
                state = UiText.T("PAUSED");
                stateCol = SpyTheme.Inconclusive;
                blink = true;
            }
            else
            {
                state = UiText.T("REC");
                stateCol = SpyTheme.Lie;
                blink = true;
            }
            // Blinking states toggle the dot every 600 ms, on while TickCount / 600 is even.
            // Review never blinks.
            bool dotOn = !blink || (Environment.TickCount / 600) % 2 == 0;
            using (SKPaint sp = SpyTheme.MakeText(SpyTheme.MonoBold, 13 * k, stateCol))
            {
                float sw = SpyTheme.DrawText(c, state, right, cy + 5 * k, sp, 2);
                if (dotOn) SpyTheme.DrawGlowDot(c, right - sw - 12 * k, cy, 5 * k, stateCol, Effects);
            }
        }

        /// <summary>
        /// The value is cut to 230*k with an ellipsis, and the returned x is the right end of the
        /// wider of the label and the value.
        /// </summary>
        private float DrawHeaderField(SKCanvas c, float k, float x, float cy, string label, string value)
        {
            float lw, vw;
            using (SKPaint lp = SpyTheme.MakeText(SpyTheme.Mono, 10 * k, SpyTheme.TextMuted))
                lw = SpyTheme.DrawText(c, label, x, cy - 4 * k, lp, 0);
            using (SKPaint vp = SpyTheme.MakeText(SpyTheme.Mono, 13 * k, SpyTheme.TextBright))
            {
                value = SpyTheme.Ellipsize(value, vp, 230 * k);
                vw = SpyTheme.DrawText(c, value, x, cy + 13 * k, vp, 0);
            }
            return x + Math.Max(lw, vw);
        }

        /// <summary>
        /// Index 0 reads "PRO EDITION", and every other index reads "ORIG EDITION". With no device,
        /// the name is empty.
        /// </summary>
        private string DeviceName()
        {
            if (poly == null) return "";
            if (poly.nDeviceConnectedIndex != 0) return "ORIG EDITION";
            return "PRO EDITION";
        }

        /// <summary>
        /// Counts only control and exam items, so instructions and baseline steps are not numbered.
        /// Example: instructions, C, Q, Q with current index 2 gives "2 OF 3". An index before the
        /// first counted item gives 0.
        /// </summary>
        private string QuestionCountText()
        {
            swExamData ed = form.ExamData;
            if (ed == null || ed.QData == null) return "";
            if (ed.bTestComplete || form.IsReview) return UiText.T("COMPLETE");
            int total = 0, current = 0;
            for (int i = 0; i < ed.QData.Count; i++)
            {
                swExamDatum d = ed.QData[i];
                if (d.qType == swExamDatum.QType.Q_CONTROL || d.qType == swExamDatum.QType.Q_EXAM)
                {
                    total++;
                    if (i <= ed.nCurExamDatum) current = total;
                }
            }
            return current + " " + UiText.T("OF") + " " + total;
        }

        /// <summary>
        /// The part of the graph left of the head (92% of its width) spans SecondsVisible, so the
        /// scale follows the graph width.
        /// </summary>
        private float PxPerMs(SKRect g)
        {
            return (float)(g.Width * 0.92 / (SecondsVisible * 1000.0));
        }

        /// <summary>
        /// The head trails the polygraph's clock by 1.6 poll intervals plus 30 ms, clamped to
        /// 90..900 ms. A 50 ms poll gives 110 ms.
        /// </summary>
        private double HeadDelayMs()
        {
            double poll = swPolyGraph.PollIntervalMs;
            return Math.Max(90, Math.Min(900, poll * 1.6 + 30));
        }

        /// <summary>
        /// Returns the time to place at the head line. live is set only outside review while not
        /// paused, and an empty recording returns 0.
        /// </summary>
        private double RenderTime(SKRect g, out bool live)
        {
            live = false;
            var data = poly.data;
            int total = data.Count;
            if (total == 0) return 0;
            double tFirst = data[0].tActive;
            double tLast = data[total - 1].tActive;
            if (form.IsReview)
            {
                // span is the time across the whole graph width, 75 s / 0.92 ≈ 81.5 s.
                double span = SecondsVisible * 1000.0 / 0.92;
                int idx = Math.Max(0, Math.Min(total - 1, form.ReviewIndex));
                // The selected sample lands 32% of a span left of the head, about 60% across the
                // graph. Early in a recording, the head is held at least 90% of a span after the
                // first sample so the start sits near the left edge. Both times are capped at the
                // last sample.
                return Math.Max(Math.Min(tLast, data[idx].tActive + span * 0.32), Math.Min(tLast, tFirst + span * 0.9));
            }
            // A paused live view still scrolls with the polygraph's clock but gets no head glow.
            live = !form.IsPaused;
            return poly.ActiveNowMs() - HeadDelayMs();
        }

        /// <summary>
        /// Example: head time 10 000 ms, sample time 9 000 ms, 0.0113 px/ms puts the sample 11.3 px
        /// left of the head.
        /// </summary>
        private float XAtTime(double t)
        {
            return (float)(frameHeadX - (frameT - t) * framePxPerMs);
        }

        /// <summary>
        /// Positions a data index, possibly fractional, by first converting it through
        /// poly.TimeOfIndex.
        /// </summary>
        private float XIdx(double idx)
        {
            return XAtTime(poly.TimeOfIndex(idx));
        }

        /// <summary>
        /// Draws the background, then, inside a 1-px-inset clip, the question bands, the traces,
        /// the event marks, the lane names, the head glow and the review cursor. A second clip
        /// holds the state overlay.
        /// </summary>
        private void DrawGraph(SKCanvas c, PolygraphLayout L)
        {
            float k = L.K;
            SKRect g = L.Graph;
            long tBg = Stopwatch.GetTimestamp();
            EnsureGraphLayers(g, k);
            // If the cached image could not be made, the background is drawn directly each frame.
            if (underlay != null) c.DrawImage(underlay, g.Left, g.Top);
            else DrawUnderlay(c, g, k);
            Section(ref msBg, tBg, Stopwatch.GetTimestamp());

            c.Save();
            c.ClipRect(new SKRect(g.Left + 1, g.Top + 1, g.Right - 1, g.Bottom - 1), SKClipOperation.Intersect, false);
            float laneH = g.Height / 3;
            // With no device only the background is shown. The clip is restored before returning
            // so the Save/Restore pair stays balanced.
            if (poly == null)
            {
                c.Restore();
                return;
            }
            var data = poly.data;
            int total = data.Count;
            bool live;
            frameT = RenderTime(g, out live);
            framePxPerMs = PxPerMs(g);
            frameHeadX = g.Left + g.Width * 0.92f;
            float headX = frameHeadX;
            // leftT is the time at the graph's left edge. Starting two samples earlier lets each
            // line enter from outside the clip instead of starting at the edge.
            double leftT = frameT - (headX - g.Left) / framePxPerMs;
            int first = Math.Max(0, poly.IndexAtOrBefore(leftT) - 2);
            int head = poly.IndexAtOrBefore(frameT);
            // Also run here so samples that arrived since the last poll tick have beat phases
            // before the pulse trace reads them.
            ExtendBeatPhase();

            long tBands = Stopwatch.GetTimestamp();
            // Bands are drawn before the traces so the traces sit on top of them.
            DrawQuestionBands(c, g, k);
            Section(ref msBands, tBands, Stopwatch.GetTimestamp());

            // Every lane is held at its fixed range on every frame, so a trace never rescales
            // while it scrolls.
            lanes[0].Min = PulseScaleMin;
            lanes[0].Max = PulseScaleMax;
            lanes[1].Min = ChestScaleMin;
            lanes[1].Max = ChestScaleMax;
            lanes[2].Min = SweatScaleMin;
            lanes[2].Max = SweatScaleMax;

            long tLines = Stopwatch.GetTimestamp();
            // Traces are drawn only when there are at least two samples and the head index is not
            // negative.
            if (total >= 2 && head >= 0)
            {
                DrawTrace(c, 0, g, laneH, k, first, SpyTheme.Pulse);
                DrawTrace(c, 1, g, laneH, k, first, SpyTheme.Breath);
                DrawTrace(c, 2, g, laneH, k, first, SpyTheme.Sweat);
            }
            Section(ref msLines, tLines, Stopwatch.GetTimestamp());

            // Events are limited to the sample window in view, with the upper end capped at the
            // last sample.
            DrawEvents(c, g, k, first, Math.Min(total - 1, head + 1));

            string[] names = { UiText.T("PULSE"), UiText.T("BREATH"), UiText.T("SWEAT") };
            SKColor[] cols = { SpyTheme.Pulse, SpyTheme.Breath, SpyTheme.Sweat };
            for (int i = 0; i < 3; i++)
            {
                using (SKPaint np = SpyTheme.MakeText(SpyTheme.MonoBold, 11 * k, cols[i]))
                    c.DrawText(names[i], g.Left + 12 * k, g.Top + laneH * i + laneH - 12 * k, np);
            }

            // A 120*k cyan gradient that fades in toward the head line, then the glowing head line
            // itself, shown only while the view is live.
            if (live && !form.IsReview)
            {
                using (SKPaint fade = new SKPaint { IsAntialias = true })
                {
                    fade.Shader = SKShader.CreateLinearGradient(new SKPoint(headX - 120 * k, 0), new SKPoint(headX, 0),
                        new[] { SpyTheme.WithAlpha(SpyTheme.Cyan, 0), SpyTheme.WithAlpha(SpyTheme.Cyan, 40) },
                        null, SKShaderTileMode.Clamp);
                    c.DrawRect(new SKRect(headX - 120 * k, g.Top, headX, g.Bottom), fade);
                }
                DrawGlowLine(c, headX, g.Top, headX, g.Bottom, SpyTheme.Cyan, 1.5f * k, k);
            }

            if (form.IsReview && total > 0)
            {
                int idx = Math.Max(0, Math.Min(total - 1, form.ReviewIndex));
                // The cursor marks the selected sample, and its tag shows elapsed mm:ss since the
                // first sample. 83 500 ms reads "01:23".
                float x = XAtTime(data[idx].tActive);
                DrawGlowLine(c, x, g.Top, x, g.Bottom, SKColors.White, 2 * k, k);
                double elapsed = data[idx].tActive - data[0].tActive;
                TimeSpan ts = TimeSpan.FromMilliseconds(Math.Max(0, elapsed));
                string label = ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
                DrawTag(c, x, g.Bottom - 46 * k, label, SKColors.White, SpyTheme.Bg, k, true);
            }
            c.Restore();

            c.Save();
            // The overlay clip is the full graph rectangle. Checks run in order: attract banner,
            // demo banner, signal lost (outside review), then paused.
            c.ClipRect(g, SKClipOperation.Intersect, false);
            if (Form1.bAttractMode)
                DrawOverlay(c, g, k, UiText.T("PRESS_KEY_START"), SpyTheme.Inconclusive, true);
            else if (Form1.bDemoScreen)
                DrawOverlay(c, g, k, UiText.T("DEMO_BANNER"), SpyTheme.Inconclusive, true);
            else if (!form.IsReview && poly != null && !poly.isSignalLive())
                DrawOverlay(c, g, k, UiText.T("SIGNAL_LOST"), SpyTheme.Lie, true);
            else if (form.IsPaused && !form.IsReview)
                DrawOverlay(c, g, k, UiText.T("PAUSED"), SpyTheme.Inconclusive, false);
            c.Restore();
        }

        /// <summary>The grid and vignette are cached in an image and rebuilt only when the size changes.</summary>
        private void EnsureGraphLayers(SKRect g, float k)
        {
            // Sizes are rounded up to whole pixels with a minimum of 1. The image is rebuilt when
            // the size or k changes by 0.001 or more, or when no image exists.
            int w = Math.Max(1, (int)Math.Ceiling(g.Width));
            int h = Math.Max(1, (int)Math.Ceiling(g.Height));
            if (w == layerW && h == layerH && Math.Abs(k - layerK) < 0.001f && underlay != null) return;
            // The stored size is updated before the attempt. If creation fails the underlay stays
            // null, so the next paint tries again.
            DisposeLayers();
            layerW = w;
            layerH = h;
            layerK = k;
            try
            {
                // The image is drawn at its own origin, and DrawGraph later places it at the
                // graph's top-left corner.
                SKRect local = new SKRect(0, 0, g.Width, g.Height);
                using (SKSurface surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Opaque)))
                {
                    if (surface == null) return;
                    surface.Canvas.Clear(SpyTheme.Bg);
                    DrawUnderlay(surface.Canvas, local, k);
                    underlay = surface.Snapshot();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, and the view falls back to drawing the background
                // directly.
                swLog.Error("PolygraphView.EnsureGraphLayers", ex);
                DisposeLayers();
            }
        }

        /// <summary>
        /// Both cached images are released and nulled, so a later EnsureGraphLayers call builds a
        /// new underlay.
        /// </summary>
        private void DisposeLayers()
        {
            if (underlay != null)
            {
                underlay.Dispose();
                underlay = null;
            }
            if (overlay != null)
            {
                overlay.Dispose();
                overlay = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The images are released only on explicit disposal. The base panel is disposed either
            // way.
            if (disposing) DisposeLayers();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The panel, the grid and the lane dividers are drawn once into the cached image. The
        /// scanlines and vignette are baked in too, so they sit beneath the traces.
        /// </summary>
        private void DrawUnderlay(SKCanvas c, SKRect g, float k)
        {
            SpyTheme.DrawPanel(c, g, SpyTheme.Panel, SpyTheme.Border, 8 * k);
            c.Save();
            c.ClipRect(new SKRect(g.Left + 1, g.Top + 1, g.Right - 1, g.Bottom - 1), SKClipOperation.Intersect, false);
            using (SKPaint minor = SpyTheme.MakeStroke(SpyTheme.GridMinor, 1))
            using (SKPaint major = SpyTheme.MakeStroke(SpyTheme.GridMajor, 1))
            {
                minor.IsAntialias = false;
                major.IsAntialias = false;
                // Vertical lines every 22*k with every fifth line major; horizontal lines every
                // 20*k with every third line major. Both grids are counted from the graph's
                // top-left corner.
                float step = 22 * k;
                int n = 0;
                for (float x = g.Left; x < g.Right; x += step, n++)
                    c.DrawLine(x, g.Top, x, g.Bottom, n % 5 == 0 ? major : minor);
                n = 0;
                for (float y = g.Top; y < g.Bottom; y += 20 * k, n++)
                    c.DrawLine(g.Left, y, g.Right, y, n % 3 == 0 ? major : minor);
            }
            // Lane dividers at one and two thirds of the height match the laneH used for the
            // traces.
            float laneH = g.Height / 3;
            using (SKPaint lp = SpyTheme.MakeStroke(SpyTheme.LaneLine, 1.5f))
            {
                c.DrawLine(g.Left, g.Top + laneH, g.Right, g.Top + laneH, lp);
                c.DrawLine(g.Left, g.Top + laneH * 2, g.Right, g.Top + laneH * 2, lp);
            }
            c.Restore();
            DrawOverlayLayer(c, g, k);
        }

        /// <summary>
        /// Scanlines every 4 px (not scaled with k) at near-zero alpha, then a radial vignette that
        /// is clear out to 60% of its radius and darkens toward the corners.
        /// </summary>
        private void DrawOverlayLayer(SKCanvas c, SKRect g, float k)
        {
            c.Save();
            c.ClipRect(new SKRect(g.Left + 1, g.Top + 1, g.Right - 1, g.Bottom - 1), SKClipOperation.Intersect, false);
            using (SKPaint scan = SpyTheme.MakeStroke(new SKColor(255, 255, 255, 6), 1))
            {
                scan.IsAntialias = false;
                for (float y = g.Top; y < g.Bottom; y += 4)
                    c.DrawLine(g.Left, y, g.Right, y, scan);
            }
            using (SKPaint vignette = new SKPaint { IsAntialias = true })
            {
                vignette.Shader = SKShader.CreateRadialGradient(new SKPoint(g.MidX, g.MidY), Math.Max(g.Width, g.Height) * 0.75f,
                    new[] { new SKColor(0, 0, 0, 0), new SKColor(0, 0, 0, 0), new SKColor(0, 0, 0, 120) },
                    new float[] { 0, 0.6f, 1 }, SKShaderTileMode.Clamp);
                c.DrawRect(g, vignette);
            }
            c.Restore();
        }

        /// <summary>
        /// Only the breath and sweat lanes use this. Skin is negated so higher readings plot lower.
        /// A skin reading of 1500 becomes -1500, which maps to (−1500 + 3100) / 3000 ≈ 0.53 of the
        /// sweat lane's height.
        /// </summary>
        private static float RawValue(swPolyGraphData d, int lane)
        {
            if (lane == 1) return d.nBreath + d.nNoiseBreath;
            return -(d.nSkin + d.nNoiseSkin);
        }

        /// <summary>
        /// A 1-2-1 weighted average over samples i-2, i-1 and i. Indices clamp at 0, so the first
        /// sample is reused at the start.
        /// </summary>
        private float SmoothValue(int i, int lane)
        {
            var data = poly.data;
            swPolyGraphData a = data[Math.Max(0, i - 2)];
            swPolyGraphData b = data[Math.Max(0, i - 1)];
            swPolyGraphData cur = data[i];
            float smooth = (RawValue(a, lane) + 2 * RawValue(b, lane) + RawValue(cur, lane)) / 4;
            float noise = lane == 1 ? cur.nNoiseBreath : -cur.nNoiseSkin;
            // Adding another quarter of the current sample's noise raises that sample's noise
            // weight from 1/4 to 1/2, so the noise is damped less than the underlying reading.
            return smooth + 0.25f * noise;
        }

        /// <summary>The mean pulse over the last 1.5 s, at most 40 samples.</summary>
        private float SmoothPulse(int i)
        {
            // The sample at i is always included before the time test applies, so n is at least 1
            // and the division is safe.
            var data = poly.data;
            double from = data[i].tActive - 1500;
            float sum = 0;
            int n = 0;
            for (int j = i; j >= 0 && n < 40; n++, j--)
            {
                if (n > 0 && data[j].tActive < from) break;
                sum += data[j].nPulse;
            }
            return sum / n;
        }

        /// <summary>The shape of one heartbeat over a phase of 0..1.</summary>
        private static float Beat(double phase)
        {
            // Only the fractional phase matters, so the same waveform repeats each beat. It sums
            // four Gaussians: a unit peak at 0.18, a dip of 0.3 at 0.25, and small bumps at 0.05
            // and 0.48. Beat(2.18) ≈ 0.99.
            double p = phase - Math.Floor(phase);
            return (float)(Math.Exp(-Math.Pow((p - 0.18) / 0.03, 2))
                - 0.3 * Math.Exp(-Math.Pow((p - 0.25) / 0.035, 2))
                + 0.12 * Math.Exp(-Math.Pow((p - 0.05) / 0.03, 2))
                + 0.22 * Math.Exp(-Math.Pow((p - 0.48) / 0.07, 2)));
        }

        /// <summary>
        /// Samples the lane on a fixed time grid between the visible left edge and the head,
        /// interpolating between recorded samples, and builds a full path plus a hot path for the
        /// newest stretch.
        /// </summary>
        private void DrawTrace(SKCanvas c, int lane, SKRect g, float laneHeight, float k, int first, SKColor color)
        {
            var data = poly.data;
            int total = data.Count;
            float laneTop = g.Top + laneHeight * lane;

            float plotTop, plotBottom;
            float pulseBeat = 0;
            // The pulse plot band runs from 44% to 84% down the lane, and beats can lift the line
            // by up to 30% of the lane height times the boost gain.
            if (lane == 0)
            {
                // The pulse trace swells with each beat, so it is drawn
                // inset and with room above it for the swell.
                float inset = laneHeight * 0.16f;
                plotTop = laneTop + inset + laneHeight * 0.28f;
                plotBottom = laneTop + laneHeight - inset;
                pulseBeat = laneHeight * 0.3f;
            }
            else
            {
                float inset = laneHeight * 0.14f;
                plotTop = laneTop + inset;
                plotBottom = laneTop + laneHeight - inset;
            }

            LaneScale scale = lanes[lane];
            // The point spacing is one stroke width in pixels converted to time. Breath at 2.5 px,
            // k = 1 and 0.0113 px/ms gives points every ≈221 ms.
            float strokeWidth = lane == 0 ? 1.4f : (lane == 1 ? 2.5f : 3.5f);
            double stepMs = strokeWidth * Math.Max(0.75f, k) / framePxPerMs;
            // The trace starts 6 px left of the graph or at the first window sample, whichever is
            // later, and ends at the head or the last sample, whichever is earlier.
            double t0 = Math.Max(frameT - (frameHeadX - (g.Left - 6)) / framePxPerMs,
                                 data[first].tActive);
            double t1 = Math.Min(frameT, data[total - 1].tActive);
            if (t1 <= t0) return;
            // The hot stretch covers the last 320*k pixels before the trace end.
            double hotFrom = t1 - 320 * k / framePxPerMs;

            using (SKPath path = new SKPath())
            using (SKPath hotPath = new SKPath())
            {
                bool started = false, hotStarted = false;
                int seg = first;
                float prevX = 0, prevY = 0;
                // Points are taken on a fixed time grid so the trace does not
                // shimmer as it scrolls.
                long stepIdx = (long)Math.Ceiling(t0 / stepMs);
                bool last = false;
                while (!last)
                {
                    double t = stepIdx * stepMs;
                    // The final point is placed exactly at t1 so the trace always reaches its end.
                    if (t >= t1) { t = t1; last = true; }
                    stepIdx++;
                    while (seg + 1 < total && data[seg + 1].tActive <= t) seg++;
                    // At the last sample segHi equals seg, so the span is 0 and s is forced to 0.
                    int segHi = Math.Min(total - 1, seg + 1);
                    double segSpan = data[segHi].tActive - data[seg].tActive;
                    double s = segSpan > 0 ? (t - data[seg].tActive) / segSpan : 0;
                    if (s < 0) s = 0;
                    if (s > 1) s = 1;

                    float y;
                    if (lane == 0)
                    {
                        // The averaged pulse is interpolated across the segment and mapped to the
                        // 50..450 range. 90 bpm sits (90 − 50) / 400 = 10% of the plot height
                        // above the bottom.
                        float pv = (float)(SmoothPulse(seg) + (SmoothPulse(segHi) - SmoothPulse(seg)) * s);
                        y = plotBottom - scale.Norm(pv) * (plotBottom - plotTop);
                        // Beats are drawn only where the nearer sample has a nonzero pulse and
                        // both samples already have phases.
                        if ((s < 0.5 ? data[seg].nPulse : data[segHi].nPulse) != 0
                            && seg < beatPhase.Count && segHi < beatPhase.Count)
                        {
                            float depth = (float)(data[seg].movieBoost + (data[segHi].movieBoost - data[seg].movieBoost) * s);
                            // The gain follows the recorded movie boost and is floored at 0.4. A
                            // depth of 0.5 gives 1.45, and a depth of -1 gives 0.4 instead of 0.1.
                            float gain = Math.Max(0.4f, 1 + 0.9f * depth);
                            y -= Beat(beatPhase[seg] + (beatPhase[segHi] - beatPhase[seg]) * s) * pulseBeat * gain;
                        }
                    }
                    else
                    {
                        float v = (float)(SmoothValue(seg, lane) + (SmoothValue(segHi, lane) - SmoothValue(seg, lane)) * s);
                        y = plotBottom - scale.Norm(v) * (plotBottom - plotTop);
                    }

                    float x = XAtTime(t);
                    bool wasStarted = started;
                    if (!started) { path.MoveTo(x, y); started = true; }
                    else path.LineTo(x, y);
                    // The newest part of the trace also goes into the hot path, which gets the glow.
                    if (t >= hotFrom)
                    {
                        if (!hotStarted)
                        {
                            // The hot path starts at the previous point so it meets the full path
                            // without a gap.
                            if (wasStarted) { hotPath.MoveTo(prevX, prevY); hotPath.LineTo(x, y); }
                            else hotPath.MoveTo(x, y);
                            hotStarted = true;
                        }
                        else hotPath.LineTo(x, y);
                    }
                    prevX = x; prevY = y;
                }

                DrawGlowPath(c, path, hotStarted ? hotPath : null, color, k);
                // A dot marks the newest point of the trace.
                if (started) SpyTheme.DrawGlowDot(c, prevX, prevY, 3.2f * k, color, Effects);
            }
        }

        /// <summary>
        /// Four passes: a wide translucent halo over the whole path, a blurred glow over the hot
        /// path only at full glow, the solid stroke, and a thin white highlight on top.
        /// </summary>
        private void DrawGlowPath(SKCanvas c, SKPath path, SKPath hot, SKColor color, float k)
        {
            using (SKPaint p = SpyTheme.MakeStroke(SpyTheme.WithAlpha(color, 60), 7 * k))
            {
                p.StrokeJoin = SKStrokeJoin.Bevel;
                p.StrokeCap = SKStrokeCap.Butt;
                c.DrawPath(path, p);
            }
            // Only the newest portion of each trace gets the blur pass.
            if (GlowLevel >= 2 && hot != null)
            {
                using (SKPaint p = SpyTheme.MakeStroke(SpyTheme.WithAlpha(color, 170), 7 * k))
                {
                    p.MaskFilter = SpyTheme.Blur(5 * k);
                    c.DrawPath(hot, p);
                }
            }
            using (SKPaint p = SpyTheme.MakeStroke(color, 2.2f * k))
            {
                p.StrokeJoin = SKStrokeJoin.Bevel;
                c.DrawPath(path, p);
            }
            using (SKPaint p = SpyTheme.MakeStroke(SpyTheme.WithAlpha(SKColors.White, 90), 0.8f * k))
            {
                p.StrokeJoin = SKStrokeJoin.Miter;
                c.DrawPath(path, p);
            }
        }

        /// <summary>
        /// Full glow adds a blurred stroke three times the width, and lite adds an unblurred
        /// translucent stroke four times the width. Any other level draws only the solid line.
        /// </summary>
        private void DrawGlowLine(SKCanvas c, float x0, float y0, float x1, float y1, SKColor color, float width, float k)
        {
            if (GlowLevel >= 2)
            {
                using (SKPaint p = SpyTheme.MakeStroke(SpyTheme.WithAlpha(color, 140), width * 3))
                {
                    p.MaskFilter = SpyTheme.Blur(3 * k);
                    c.DrawLine(x0, y0, x1, y1, p);
                }
            }
            else if (GlowLevel == 1)
            {
                using (SKPaint p = SpyTheme.MakeStroke(SpyTheme.WithAlpha(color, 50), width * 4))
                    c.DrawLine(x0, y0, x1, y1, p);
            }
            using (SKPaint p = SpyTheme.MakeStroke(color, width))
                c.DrawLine(x0, y0, x1, y1, p);
        }

        /// <summary>A small box marker with its label in it.</summary>
        private void DrawTag(SKCanvas c, float cx, float top, string text, SKColor fill, SKColor textColor, float k, bool filled)
        {
            // The box is 7*k wider than the text on each side and 19*k tall, centred on cx.
            // Unfilled tags get a dark panel with a tinted border.
            using (SKPaint tp = SpyTheme.MakeText(SpyTheme.MonoBold, 11 * k, textColor))
            {
                float w = tp.MeasureText(text);
                SKRect box = new SKRect(cx - w / 2 - 7 * k, top, cx + w / 2 + 7 * k, top + 19 * k);
                if (filled)
                {
                    using (SKPaint fp = SpyTheme.MakeFill(fill))
                        c.DrawRoundRect(box, 3 * k, 3 * k, fp);
                }
                else
                {
                    SpyTheme.DrawPanel(c, box, new SKColor(14, 42, 68), SpyTheme.WithAlpha(fill, 160), 3 * k);
                }
                c.DrawText(text, cx - w / 2, top + 14 * k, tp);
            }
        }

        /// <summary>
        /// Marks each control and exam question on the graph: a dashed start line with its C or Q
        /// tag, a tinted result span from the answer to the end, and the answer line with its
        /// response tag.
        /// </summary>
        private void DrawQuestionBands(SKCanvas c, SKRect g, float k)
        {
            var ed = form.ExamData;
            if (ed == null || ed.QData == null) return;

            int nControl = 0, nExam = 0;
            for (int i = 0; i < ed.QData.Count; i++)
            {
                var d = ed.QData[i];
                bool isControl = d.qType == swExamDatum.QType.Q_CONTROL;
                bool isExam = d.qType == swExamDatum.QType.Q_EXAM;
                if (!isControl && !isExam) continue;
                // Numbering runs before the asked check, so IDs stay stable however many questions
                // have been asked.
                string id = isControl ? ("C" + (++nControl)) : ("Q" + (++nExam));

                if (!d.bQuestionAsked) continue;

                // A question counts as past once the exam has moved beyond it, or while it is the
                // current one and being analysed.
                bool isPast = i < ed.nCurExamDatum || (i == ed.nCurExamDatum && ed.IsAnalyzing);
                bool analyzing = i == ed.nCurExamDatum && ed.IsAnalyzing;
                float x0 = XIdx(d.nDataStartIndex);
                // A start more than 50*k beyond the right edge is skipped.
                if (x0 > g.Right + 50 * k) continue;
                if (isPast)
                {
                    // An answered question's span, in the colour of its result.
                    float x1 = XIdx(d.nDataAnsweredIndex);
                    // While analysing, the span runs open-ended to the head line.
                    float x2 = analyzing ? frameHeadX : XIdx(d.nDataEndIndex);
                    // The span is drawn only when it overlaps the graph and has positive width.
                    if (x2 > g.Left && x1 < g.Right && x2 > x1)
                    {
                        SKColor bc = BandColor(d, analyzing);
                        using (SKPaint fill = SpyTheme.MakeFill(SpyTheme.WithAlpha(bc, 16)))
                            c.DrawRect(new SKRect(x1, g.Top, x2, g.Bottom), fill);
                        using (SKPaint roof = SpyTheme.MakeFill(SpyTheme.WithAlpha(bc, 210)))
                            c.DrawRect(new SKRect(x1, g.Top, x2, g.Top + 3 * k), roof);
                        using (SKPaint lp = SpyTheme.MakeText(SpyTheme.MonoBold, 10.5f * k, bc))
                        {
                            string label = analyzing
                                ? UiText.T("ANALYZING") + "  " + ed.AnalyzeSecondsLeft.ToString("00.0")
                                : BandLabel(d);
                            // The label is pinned to the visible left edge and cut to the span
                            // width, with a floor of 10 px.
                            float lx = Math.Max(x1, g.Left) + 8 * k;
                            label = SpyTheme.Ellipsize(label, lp, Math.Max(10, x2 - lx - 6 * k));
                            c.DrawText(label, lx, g.Top + 46 * k, lp);
                        }
                    }
                }

                // Start markers up to 30*k past the left edge still draw, so a tag can slide
                // partly off before it vanishes.
                if (x0 >= g.Left - 30 * k)
                {
                    using (SKPaint dash = SpyTheme.MakeStroke(SpyTheme.WithAlpha(SpyTheme.Text, 140), 1.2f * k))
                    {
                        dash.PathEffect = SKPathEffect.CreateDash(new float[] { 4 * k, 4 * k }, 0);
                        c.DrawLine(x0, g.Top, x0, g.Bottom, dash);
                    }
                    DrawTag(c, x0, g.Top + 10 * k, id, SpyTheme.Text, SpyTheme.TextBright, k, false);
                }

                if (isPast)
                {
                    // The answer line and its YES/NO tag use the answered index and a 30*k margin
                    // on both sides.
                    float ax = XIdx(d.nDataAnsweredIndex);
                    if (ax >= g.Left - 30 * k && ax <= g.Right + 30 * k)
                    {
                        using (SKPaint ap = SpyTheme.MakeStroke(SpyTheme.WithAlpha(SpyTheme.Text, 220), 1.6f * k))
                            c.DrawLine(ax, g.Top, ax, g.Bottom, ap);
                        DrawTag(c, ax, g.Bottom - 26 * k, d.bResponse ? form.sYes.ToUpper() : form.sNo.ToUpper(),
                            SpyTheme.Text, SpyTheme.Bg, k, true);
                    }
                }
            }
        }

        /// <summary>The colour of a question's span: control questions read grey, scored ones
        /// the colour of their result.</summary>
        public static SKColor BandColor(swExamDatum d, bool analyzing)
        {
            // Analysis takes precedence over type, and a control stays grey whatever its result.
            // Result values other than the three listed fall back to the control colour.
            if (analyzing) return SpyTheme.Cyan;
            if (d.qType == swExamDatum.QType.Q_CONTROL) return SpyTheme.Control;
            switch (d.QuestionResult)
            {
                case swExamDatum.TRUTHLIE.TRUTH: return SpyTheme.Truth;
                case swExamDatum.TRUTHLIE.LIE: return SpyTheme.Lie;
                case swExamDatum.TRUTHLIE.UNKNOWN: return SpyTheme.Inconclusive;
                default: return SpyTheme.Control;
            }
        }

        /// <summary>
        /// Matches BandColor: control questions always read CONTROL, and result values other than
        /// the three listed read PENDING.
        /// </summary>
        public static string BandLabel(swExamDatum d)
        {
            if (d.qType == swExamDatum.QType.Q_CONTROL) return UiText.T("CONTROL");
            switch (d.QuestionResult)
            {
                case swExamDatum.TRUTHLIE.TRUTH: return UiText.T("TRUTHFUL");
                case swExamDatum.TRUTHLIE.LIE: return UiText.T("DECEPTION");
                case swExamDatum.TRUTHLIE.UNKNOWN: return UiText.T("INCONCLUSIVE");
                default: return UiText.T("PENDING");
            }
        }

        /// <summary>
        /// Draws each event in the window as a full-height line and a diamond, with a label outside
        /// movie mode. Body-language marks sit near the top of the middle lane, and every other
        /// type near the top of the bottom lane.
        /// </summary>
        private void DrawEvents(SKCanvas c, SKRect g, float k, int first, int last)
        {
            if (poly.events == null) return;
            float lastBl = float.NegativeInfinity;
            float lastBz = float.NegativeInfinity;
            int runBl = 0, runBz = 0;
            foreach (swExamEvent ev in poly.events)
            {
                // The window is widened by two samples on each side so marks just off the edge
                // still draw their lines.
                if (ev.nDataIndex < first - 2 || ev.nDataIndex > last + 2) continue;
                float x = XIdx(ev.nDataIndex);
                bool body = ev.type == swExamEventType.BadBodyLanguage;
                SKColor col = body ? SpyTheme.BodyLanguage : SpyTheme.Buzzer;
                float laneTop = body ? g.Top + g.Height / 3 + 22 * k : g.Top + g.Height * 2 / 3 + 22 * k;
                string txt = body ? UiText.T("BODY_MARK") : UiText.T("BUZZER_MARK");

                using (SKPaint ip = SpyTheme.MakeStroke(SpyTheme.WithAlpha(col, 220), 1.4f * k))
                    c.DrawLine(x, g.Top, x, g.Bottom, ip);

                float markY = laneTop;
                if (!Form1.bMovieMode)
                {
                    // Marks whose labels would overlap step down a row.
                    float textWidth;
                    using (SKPaint sp = SpyTheme.MakeText(SpyTheme.MonoBold, 10 * k, col))
                        textWidth = sp.MeasureText(txt);
                    // A mark closer than its label width plus 14*k to the previous mark of the
                    // same kind steps down 12*k. After row 4 it wraps back to row 0. Marks at x =
                    // 100, 110, 120 with a 60 px gap land in rows 0, 1, 2.
                    float minGap = 14 * k + textWidth;
                    float prevX = body ? lastBl : lastBz;
                    int run = prevX > float.NegativeInfinity && x - prevX < minGap
                        ? (body ? runBl : runBz) + 1 : 0;
                    if (run > 4) run = 0;
                    markY = laneTop + run * 12 * k;
                    if (body) { lastBl = x; runBl = run; } else { lastBz = x; runBz = run; }
                }

                // The marker is a square rotated 45° about the mark point, with a larger blurred
                // square behind it at full glow.
                c.Save();
                c.Translate(x, markY);
                c.RotateDegrees(45);
                if (Effects)
                {
                    using (SKPaint gl = SpyTheme.MakeFill(SpyTheme.WithAlpha(col, 170)))
                    {
                        gl.MaskFilter = SpyTheme.Blur(3 * k);
                        c.DrawRect(new SKRect(-7 * k, -7 * k, 7 * k, 7 * k), gl);
                    }
                }
                using (SKPaint dp = SpyTheme.MakeFill(col))
                    c.DrawRect(new SKRect(-5 * k, -5 * k, 5 * k, 5 * k), dp);
                c.Restore();

                // Movie mode leaves out the text and the stacking, showing bare diamonds.
                if (!Form1.bMovieMode)
                {
                    using (SKPaint tp = SpyTheme.MakeText(SpyTheme.MonoBold, 10 * k, col))
                        c.DrawText(txt, x + 12 * k, markY + 4 * k, tp);
                }
            }
        }

        private void DrawOverlay(SKCanvas c, SKRect g, float k, string text, SKColor color, bool blink)
        {
            // Blinking overlays are hidden during every odd 500 ms interval.
            if (blink && (Environment.TickCount / 500) % 2 == 1) return;
            using (SKPaint tp = SpyTheme.MakeText(SpyTheme.MonoBold, 28 * k, color))
            {
                float w = tp.MeasureText(text);
                SKRect box = new SKRect(g.MidX - w / 2 - 28 * k, g.MidY - 34 * k, g.MidX + w / 2 + 28 * k, g.MidY + 30 * k);
                SpyTheme.DrawPanel(c, box, new SKColor(0, 0, 0, 200), color, 6 * k);
                c.DrawText(text, g.MidX - w / 2, g.MidY + 8 * k, tp);
            }
        }

        /// <summary>
        /// Picks a header line and a question text for the current mode, then fits the question
        /// into at most two lines under the header.
        /// </summary>
        private void DrawPrompt(SKCanvas c, PolygraphLayout L)
        {
            float k = L.K;
            SKRect r = L.Prompt;
            SpyTheme.DrawPanel(c, r, SpyTheme.Panel, SpyTheme.Border, 8 * k);

            string h; string q; SKColor hc = SpyTheme.Cyan;
            // The text stops short of the answer buttons while they are shown. Review always uses
            // the full width.
            float avail = form.PromptButtonsVisible
                ? L.PromptButtons.Left - 20 * k
                : r.Right - 18 * k;
            if (form.IsReview)
            {
                swExamDatum rd = form.ReviewDatum;
                q = form.PromptText;
                // Control and exam questions in review show their result, answer and any body or
                // buzzer mark. Other items show a scrub hint instead.
                if (rd != null && (rd.qType == swExamDatum.QType.Q_CONTROL
                    || rd.qType == swExamDatum.QType.Q_EXAM))
                {
                    hc = BandColor(rd, false);
                    h = UiText.T("REVIEW") + "  //  " + BandLabel(rd) + "  //  "
                      + UiText.T("ANSWERED") + " " + (rd.bResponse ? form.sYes : form.sNo).ToUpper();
                    if (rd.bBadBodyLanguage) h += "  //  " + UiText.T("BODY_MARK");
                    if (rd.bBuzzer) h += "  //  " + UiText.T("BUZZER_MARK");
                }
                else
                {
                    h = UiText.T("REVIEW") + "  //  " + UiText.T("SCRUB_HINT");
                    hc = SpyTheme.TextDim;
                }
                avail = r.Right - 18 * k;
            }
            else if (form.bOpenExam)
            {
                h = UiText.T("OPEN_EXAM");
                q = UiText.T("OPEN_EXAM_HINT");
            }
            else
            {
                swExamData ed = form.ExamData;
                swExamDatum d = ed != null ? ed.CurrentDatum : null;
                // With no current item the exam is finished, so the form's prompt text is shown
                // under a COMPLETE header.
                if (d == null)
                {
                    h = UiText.T("COMPLETE");
                    q = form.PromptText;
                }
                else
                {
                    q = d.sQuestion;
                    switch (d.qType)
                    {
                        case swExamDatum.QType.Q_CONTROL: h = CurrentLabel(ed) + "  //  " + UiText.T("CONTROL_QUESTION"); break;
                        case swExamDatum.QType.Q_EXAM: h = CurrentLabel(ed) + "  //  " + UiText.T("EXAM_QUESTION"); break;
                        // Baseline and any other non-question step show the form's prompt text
                        // instead of the item's own question text.
                        case swExamDatum.QType.CALCULATING_BASELINES: h = UiText.T("BASELINE"); q = form.PromptText; break;
                        default: h = UiText.T("INSTRUCTIONS"); q = form.PromptText; break;
                    }
                    if (ed.IsAnalyzing) h += "  //  " + UiText.T("ANALYZING") + " " + ed.AnalyzeSecondsLeft.ToString("00.0") + "s";
                }
            }
            using (SKPaint lp = SpyTheme.MakeText(SpyTheme.MonoBold, 11.5f * k, hc))
                c.DrawText(SpyTheme.Ellipsize(h, lp, avail - r.Left - 18 * k), r.Left + 18 * k, r.Top + 26 * k, lp);

            float qMaxW = avail - r.Left - 18 * k;
            float qMaxSize = 25 * k;
            // In review the text area ends above the scrub slider.
            float qH = (form.IsReview ? L.Slider.Top : r.Bottom) - (r.Top + 36 * k) - 6 * k;
            using (SKPaint qp = SpyTheme.MakeText(SpyTheme.SansBold, qMaxSize, SpyTheme.TextBright))
            {
                var lines = SpyTheme.WrapText(q ?? "", qp, qMaxW, 2);
                // While the text wraps to two lines that are too tall, the size drops by k down to
                // a 13*k floor. With qH = 50 at k = 1 it steps 25 → 21, where 21 × 2.3 = 48.3
                // fits.
                while (lines.Count > 1 && qp.TextSize * 2.3f > qH && qp.TextSize > 13 * k)
                {
                    qp.TextSize -= 1 * k;
                    lines = SpyTheme.WrapText(q ?? "", qp, qMaxW, 2);
                }
                float yy = r.Top + 36 * k + qp.TextSize;
                // A single line is centred vertically in the text area.
                if (lines.Count == 1) yy += (qH - qp.TextSize * 1.2f) / 2 - 2 * k;
                foreach (string line in lines)
                {
                    c.DrawText(line, r.Left + 18 * k, yy, qp);
                    yy += qp.TextSize * 1.2f;
                }
            }
        }

        /// <summary>
        /// Counts controls and exam questions up to and including the current index, so the label
        /// matches the band tag. A current item of any other type reads as the latest Q number.
        /// </summary>
        private string CurrentLabel(swExamData ed)
        {
            int nC = 0, nQ = 0;
            for (int i = 0; i <= ed.nCurExamDatum && i < ed.QData.Count; i++)
            {
                if (ed.QData[i].qType == swExamDatum.QType.Q_CONTROL) nC++;
                if (ed.QData[i].qType == swExamDatum.QType.Q_EXAM) nQ++;
            }
            swExamDatum d = ed.CurrentDatum;
            if (d != null && d.qType == swExamDatum.QType.Q_CONTROL) return "C" + nC;
            return "Q" + nQ;
        }

        private void DrawSide(SKCanvas c, PolygraphLayout L)
        {
            float k = L.K;
            DrawStress(c, L.Stress, k);
            bool live = poly != null && poly.isSignalLive();
            bool isBpm = false;
            // Without a live signal every readout shows "--" and no unit. The pulse text decides
            // itself whether it is in bpm.
            string pulse = live ? poly.GetPulseText(poly.lastPulse, out isBpm) : "--";
            string breath = live ? ((int)poly.GetBreathPercent(poly.lastBreath)).ToString() : "--";
            string sweat = live ? ((int)poly.GetSkinPercent(poly.lastSkin)).ToString() : "--";
            DrawReadout(c, L.Readouts[0], k, UiText.T("PULSE"), pulse, isBpm ? "bpm" : "", SpyTheme.Pulse);
            DrawReadout(c, L.Readouts[1], k, UiText.T("BREATH_SHORT"), breath, live ? "%" : "", SpyTheme.Breath);
            DrawReadout(c, L.Readouts[2], k, UiText.T("SWEAT_SHORT"), sweat, live ? "%" : "", SpyTheme.Sweat);
        }

        /// <summary>
        /// An 18-segment bar with the percentage, a word and the distance from baseline beside it,
        /// all driven by the wobbled and clamped Stress.
        /// </summary>
        private void DrawStress(SKCanvas c, SKRect r, float k)
        {
            SpyTheme.DrawPanel(c, r, SpyTheme.Panel, SpyTheme.Border, 8 * k);
            float pad = 14 * k;
            float barW = 34 * k;
            float gap = 3 * k;
            // 18 segments share the height left after padding and 17 gaps.
            float segH = (r.Height - pad * 2 - gap * 17) / 18;
            // A small slow wobble on the drawn value keeps the gauge alive.
            float wobble = (float)Math.Sin(Environment.TickCount / 380.0) * 1.2f;
            float shown = Math.Max(0, Math.Min(100, Stress + wobble));
            // Segments are lit from the bottom up. A shown value of 50 lights round(9.0) = 9
            // segments.
            int lit = (int)Math.Round(shown / 100 * 18);
            for (int i = 0; i < 18; i++)
            {
                int level = 17 - i;
                float y = r.Top + pad + i * (segH + gap);
                SKRect seg = new SKRect(r.Left + pad, y, r.Left + pad + barW, y + segH);
                // Row 0 is the top segment, level 17. Levels 0–6 are truth-coloured, 7–11 amber
                // and 12–17 red.
                SKColor col = level < 7 ? SpyTheme.Truth : level < 12 ? SpyTheme.Inconclusive : SpyTheme.Lie;
                if (level < lit)
                {
                    if (Effects)
                    {
                        using (SKPaint gl = SpyTheme.MakeFill(SpyTheme.WithAlpha(col, 130)))
                        {
                            gl.MaskFilter = SpyTheme.Blur(3 * k);
                            c.DrawRoundRect(seg, 2 * k, 2 * k, gl);
                        }
                    }
                    using (SKPaint fp = SpyTheme.MakeFill(col))
                        c.DrawRoundRect(seg, 2 * k, 2 * k, fp);
                }
                else
                {
                    using (SKPaint fp = SpyTheme.MakeFill(new SKColor(14, 34, 54)))
                        c.DrawRoundRect(seg, 2 * k, 2 * k, fp);
                }
            }

            float tx = r.Left + pad + barW + 16 * k;
            int pct = (int)Math.Round(shown);
            // The number's colour bands (40 / 66) and the word bands (25 / 45 / 70) use separate
            // thresholds from the segments.
            SKColor pc = pct < 40 ? SpyTheme.Truth : pct < 66 ? SpyTheme.Inconclusive : SpyTheme.Lie;
            string word = pct < 25 ? UiText.T("CALM") : pct < 45 ? UiText.T("NORMAL") : pct < 70 ? UiText.T("ELEVATED") : UiText.T("HIGH");
            using (SKPaint lp = SpyTheme.MakeText(SpyTheme.Mono, 11 * k, SpyTheme.TextMuted))
                c.DrawText(UiText.T("STRESS"), tx, r.Top + pad + 10 * k, lp);
            // The boost keys are hidden in movie mode and in review.
            if (!Form1.bMovieMode && !form.IsReview)
                DrawStressKeys(c, r.Right - pad, r.Top + pad - 3 * k, k);

            float mid = r.MidY;
            using (SKPaint np = SpyTheme.MakeText(SpyTheme.MonoBold, 54 * k, pc))
            {
                if (Effects)
                {
                    using (SKPaint gp = SpyTheme.MakeText(SpyTheme.MonoBold, 54 * k, SpyTheme.WithAlpha(pc, 150)))
                    {
                        gp.MaskFilter = SpyTheme.Blur(8 * k);
                        c.DrawText(pct.ToString(), tx, mid + 10 * k, gp);
                    }
                }
                float nw = SpyTheme.DrawText(c, pct.ToString(), tx, mid + 10 * k, np, 0);
                using (SKPaint pp = SpyTheme.MakeText(SpyTheme.MonoBold, 20 * k, pc))
                    c.DrawText("%", tx + nw + 2 * k, mid + 10 * k, pp);
            }
            using (SKPaint wp = SpyTheme.MakeText(SpyTheme.MonoBold, 12.5f * k, pc))
                c.DrawText(word, tx, mid + 32 * k, wp);
            // The difference from BaselineStress in points. A shown value of 50 prints "+15%", and
            // 30 prints "-5%".
            int delta = (int)Math.Round(shown - BaselineStress);
            string rel = delta >= 0
                ? "+" + delta + "% " + UiText.T("OVER_BASELINE")
                : delta + "% " + UiText.T("UNDER_BASELINE");
            using (SKPaint rp = SpyTheme.MakeText(SpyTheme.Sans, 12 * k, SpyTheme.TextDim))
                c.DrawText(SpyTheme.Ellipsize(rel, rp, r.Right - tx - pad), tx, mid + 52 * k, rp);
        }

        /// <summary>The up/down boost keys of movie mode, lit while a boost is set.</summary>
        private void DrawStressKeys(SKCanvas c, float right, float top, float k)
        {
            // The two keys are read straight from the polygraph's boost target, so they light as
            // soon as the target moves; with no polygraph both stay dark.
            float target = poly != null ? (float)poly.MovieBoostTarget : 0f;
            float w = 22 * k;
            float h = 18 * k;
            float gap = 4 * k;
            for (int i = 0; i < 2; i++)
            {
                bool up = i == 0;
                // Targets within ±0.001 of zero count as no boost.
                bool active = up ? target > 0.001f : target < -0.001f;
                SKColor col = up ? SpyTheme.Lie : SpyTheme.Truth;
                // Two keys 22*k wide with a 4*k gap, right-aligned. The up key is on the left and
                // the down key ends at right.
                SKRect key = new SKRect(right - w * (2 - i) - gap * (1 - i), top, right - w * (1 - i) - gap * (1 - i), top + h);
                SpyTheme.DrawPanel(c, key, active ? SpyTheme.WithAlpha(col, 60) : SpyTheme.Header,
                    SpyTheme.WithAlpha(col, (byte)(active ? 230 : 120)), 3 * k);
                SpyTheme.DrawArrow(c, key.MidX, key.MidY, 4.5f * k, up, active ? col : SpyTheme.WithAlpha(col, 170));
            }
            // The signed percentage sits to the left of the keys, in the same colour as the active
            // key.
            if (Math.Abs(target) > 0.001f)
            {
                using (SKPaint tp = SpyTheme.MakeText(SpyTheme.MonoBold, 10.5f * k, target > 0 ? SpyTheme.Lie : SpyTheme.Truth))
                    SpyTheme.DrawText(c, (target > 0 ? "+" : "") + ((int)Math.Round(target * 100)) + "%",
                        right - w * 2 - gap - 6 * k, top + h - 5 * k, tp, 2);
            }
        }

        /// <summary>
        /// Right-aligns the unit first and the value just left of it. At full glow a blurred copy
        /// of the value is drawn underneath.
        /// </summary>
        private void DrawReadout(SKCanvas c, SKRect r, float k, string label, string value, string unit, SKColor col)
        {
            SpyTheme.DrawPanel(c, r, SpyTheme.PanelDeep, SpyTheme.Border, 6 * k);
            using (SKPaint lp = SpyTheme.MakeText(SpyTheme.MonoBold, 11.5f * k, col))
                c.DrawText(label, r.Left + 12 * k, r.MidY + 4 * k, lp);
            float x = r.Right - 12 * k;
            if (unit.Length > 0)
            {
                using (SKPaint up = SpyTheme.MakeText(SpyTheme.Mono, 12 * k, SpyTheme.TextDim))
                    x -= SpyTheme.DrawText(c, unit, x, r.MidY + 9 * k, up, 2) + 5 * k;
            }
            if (Effects)
            {
                using (SKPaint gp = SpyTheme.MakeText(SpyTheme.MonoBold, 27 * k, SpyTheme.WithAlpha(col, 150)))
                {
                    gp.MaskFilter = SpyTheme.Blur(6 * k);
                    SpyTheme.DrawText(c, value, x, r.MidY + 9 * k, gp, 2);
                }
            }
            using (SKPaint vp = SpyTheme.MakeText(SpyTheme.MonoBold, 27 * k, SpyTheme.TextBright))
                SpyTheme.DrawText(c, value, x, r.MidY + 9 * k, vp, 2);
        }

        /// <summary>
        /// Tallies results over exam questions only (controls are excluded), shows a verdict box
        /// with the counts, then one row per exam question until the column is full.
        /// </summary>
        private void DrawReviewSide(SKCanvas c, PolygraphLayout L)
        {
            float k = L.K;
            swExamData ed = form.ExamData;
            int nTruth = 0, nLie = 0, nUnknown = 0;
            var exam = new List<swExamDatum>();
            if (ed != null && ed.QData != null)
            {
                foreach (swExamDatum d in ed.QData)
                {
                    if (d.qType != swExamDatum.QType.Q_EXAM) continue;
                    exam.Add(d);
                    if (d.QuestionResult == swExamDatum.TRUTHLIE.TRUTH) nTruth++;
                    else if (d.QuestionResult == swExamDatum.TRUTHLIE.LIE) nLie++;
                    else if (d.QuestionResult == swExamDatum.TRUTHLIE.UNKNOWN) nUnknown++;
                }
            }

            string verdict;
            SKColor vc;
            // Deception wins when there is any lie and lies at least equal truths. No deception
            // needs more truths than lies and at least as many truths as unknowns. Everything
            // else, including no results, is inconclusive: 1 truth, 0 lies, 2 unknown falls
            // through.
            if (nLie > 0 && nLie >= nTruth)
            {
                verdict = UiText.T("DECEPTION_IND");
                vc = SpyTheme.Lie;
            }
            else if (nTruth > nLie && nTruth >= nUnknown)
            {
                verdict = UiText.T("NO_DECEPTION");
                vc = SpyTheme.Truth;
            }
            else
            {
                verdict = UiText.T("INCONCLUSIVE_RES");
                vc = SpyTheme.Inconclusive;
            }

            SKRect side = L.Side;
            SKRect box = new SKRect(side.Left, side.Top, side.Right, side.Top + 150 * k);
            if (Effects)
            {
                using (SKPaint gl = SpyTheme.MakeFill(SpyTheme.WithAlpha(vc, 60)))
                {
                    gl.MaskFilter = SpyTheme.Blur(12 * k);
                    c.DrawRoundRect(box, 8 * k, 8 * k, gl);
                }
            }
            // The box background is the verdict colour with each channel divided by ten.
            SpyTheme.DrawPanel(c, box, new SKColor((byte)(vc.Red / 10), (byte)(vc.Green / 10), (byte)(vc.Blue / 10)), vc, 8 * k);
            using (SKPaint tp = SpyTheme.MakeText(SpyTheme.Mono, 11 * k, vc))
                c.DrawText(UiText.T("OVERALL"), box.Left + 16 * k, box.Top + 26 * k, tp);
            using (SKPaint vp = SpyTheme.MakeText(SpyTheme.SansBold, 28 * k, SpyTheme.TextBright))
            {
                float y = box.Top + 62 * k;
                foreach (string line in SpyTheme.WrapText(verdict, vp, box.Width - 32 * k, 2))
                {
                    c.DrawText(line, box.Left + 16 * k, y, vp);
                    y += 31 * k;
                }
            }
            using (SKPaint cp = SpyTheme.MakeText(SpyTheme.MonoBold, 12 * k, SpyTheme.Truth))
            {
                float x = box.Left + 16 * k;
                float y = box.Bottom - 16 * k;
                x += SpyTheme.DrawText(c, nTruth + " " + UiText.T("TRUTH_SHORT"), x, y, cp, 0) + 14 * k;
                cp.Color = SpyTheme.Lie;
                x += SpyTheme.DrawText(c, nLie + " " + UiText.T("LIE_SHORT"), x, y, cp, 0) + 14 * k;
                cp.Color = SpyTheme.Inconclusive;
                SpyTheme.DrawText(c, nUnknown + " " + UiText.T("INC_SHORT"), x, y, cp, 0);
            }

            float rowH = 38 * k;
            float rowY = box.Bottom + 12 * k;
            swExamDatum selected = form.ReviewDatum;
            for (int i = 0; i < exam.Count; i++)
            {
                // Rows stop before one would cross the column's bottom.
                if (rowY + rowH > side.Bottom) break;
                swExamDatum d = exam[i];
                SKColor col = BandColor(d, false);
                SKRect row = new SKRect(side.Left, rowY, side.Right, rowY + rowH);
                // Selection is matched by reference to the form's review item.
                bool isSel = d == selected;
                SpyTheme.DrawPanel(c, row, isSel ? new SKColor(10, 26, 42) : SpyTheme.PanelDeep, isSel ? col : SpyTheme.Border, 6 * k);
                float lw;
                using (SKPaint ip = SpyTheme.MakeText(SpyTheme.MonoBold, 12 * k, SpyTheme.TextBright))
                    c.DrawText("Q" + (i + 1), row.Left + 10 * k, row.MidY + 4 * k, ip);
                using (SKPaint lp = SpyTheme.MakeText(SpyTheme.MonoBold, 10 * k, col))
                    lw = SpyTheme.DrawText(c, BandLabel(d), row.Right - 10 * k, row.MidY + 4 * k, lp, 2);
                // The question text is cut to leave room for the Q number on the left and the
                // result label on the right.
                using (SKPaint qp = SpyTheme.MakeText(SpyTheme.Sans, 12.5f * k, new SKColor(185, 210, 232)))
                    c.DrawText(SpyTheme.Ellipsize(StripRead(d.sQuestion), qp, row.Width - 60 * k - lw), row.Left + 42 * k, row.MidY + 4.5f * k, qp);
                rowY += rowH + 8 * k;
            }
        }

        /// <summary>Drops a short "Label: " prefix from a question text.</summary>
        public static string StripRead(string q)
        {
            if (q == null) return "";
            int i = q.IndexOf(": ");
            // A prefix is dropped only when ": " appears at index 1 to 13. "Intro: text" becomes
            // "text". A colon at index 0 or at 14 and beyond leaves the text unchanged.
            if (i <= 0 || i >= 14) return q;
            return q.Substring(i + 2);
        }

        /// <summary>The question cells along the bottom, scrolled to keep the current one in view.</summary>
        private void DrawTimeline(SKCanvas c, PolygraphLayout L)
        {
            float k = L.K;
            swExamData ed = form.ExamData;
            // The open exam has no timeline, and a list with no control or exam questions draws
            // nothing.
            if (ed == null || ed.QData == null || form.bOpenExam) return;
            var asked = new List<int>();
            for (int i = 0; i < ed.QData.Count; i++)
            {
                swExamDatum.QType t = ed.QData[i].qType;
                if (t == swExamDatum.QType.Q_CONTROL || t == swExamDatum.QType.Q_EXAM) asked.Add(i);
            }
            if (asked.Count == 0) return;

            SKRect r = L.Footer;
            float gap = 8 * k;
            // Cells are at least 150*k wide. A 1000 px footer at k = 1 fits (1000 + 8) / 158 = 6
            // cells.
            int fit = Math.Max(1, (int)((r.Width + gap) / (150 * k + gap)));
            int cur = ed.nCurExamDatum;
            // In review the window follows the selected item instead of the exam's current index.
            if (form.IsReview && form.ReviewDatum != null)
            {
                for (int i = 0; i < ed.QData.Count; i++)
                {
                    if (ed.QData[i] == form.ReviewDatum) { cur = i; break; }
                }
            }
            int curPos = 0;
            // The last counted question at or before cur sets the window position.
            for (int i = 0; i < asked.Count; i++)
                if (asked[i] <= cur) curPos = i;
            int start = 0;
            // The window is centred on that question and clamped at both ends. With 10 items, 6
            // cells and position 7, start = min(4, 4) = 4.
            if (asked.Count > fit) start = Math.Max(0, Math.Min(asked.Count - fit, curPos - fit / 2));
            int shown = Math.Min(fit, asked.Count - start);
            // Cells stretch to fill the footer exactly.
            float cellW = (r.Width - gap * (shown - 1)) / shown;

            // Counting the skipped cells first keeps C and Q numbers consistent with the bands.
            int nC = 0, nQ = 0;
            for (int i = 0; i < start; i++)
            {
                if (ed.QData[asked[i]].qType == swExamDatum.QType.Q_CONTROL) nC++;
                else nQ++;
            }

            for (int j = 0; j < shown; j++)
            {
                int idx = asked[start + j];
                swExamDatum d = ed.QData[idx];
                string id = d.qType == swExamDatum.QType.Q_CONTROL ? "C" + (++nC) : "Q" + (++nQ);
                // Live selection is the current item unless the test is complete. In review it is
                // the selected item.
                bool isSel = form.IsReview ? d == form.ReviewDatum : idx == ed.nCurExamDatum && !ed.bTestComplete;
                string status;
                SKColor col;
                // Status precedence: not yet asked, then analysing, then the current question,
                // then the recorded result.
                if (!d.bQuestionAsked)
                {
                    status = UiText.T("PENDING");
                    col = SpyTheme.Pending;
                }
                else if (idx == ed.nCurExamDatum && ed.IsAnalyzing)
                {
                    status = UiText.T("ANALYZING");
                    col = SpyTheme.Cyan;
                }
                else if (idx == ed.nCurExamDatum && !ed.bTestComplete)
                {
                    status = UiText.T("QUESTION");
                    col = SpyTheme.Cyan;
                }
                else
                {
                    status = BandLabel(d);
                    col = BandColor(d, false);
                }

                float x = r.Left + j * (cellW + gap);
                SKRect cell = new SKRect(x, r.Top, x + cellW, r.Bottom);
                if (isSel && Effects)
                {
                    using (SKPaint gl = SpyTheme.MakeFill(SpyTheme.WithAlpha(col, 70)))
                    {
                        gl.MaskFilter = SpyTheme.Blur(7 * k);
                        c.DrawRoundRect(cell, 6 * k, 6 * k, gl);
                    }
                }
                SpyTheme.DrawPanel(c, cell, SpyTheme.PanelDeep, isSel ? col : new SKColor(27, 58, 86), 6 * k);
                if (isSel)
                {
                    using (SKPaint sp = SpyTheme.MakeStroke(col, 2 * k))
                        c.DrawRoundRect(new SKRect(cell.Left + 1, cell.Top + 1, cell.Right - 1, cell.Bottom - 1), 6 * k, 6 * k, sp);
                }
                using (SKPaint ip = SpyTheme.MakeText(SpyTheme.MonoBold, 11 * k, SpyTheme.TextBright))
                    c.DrawText(id, cell.Left + 10 * k, cell.Top + 20 * k, ip);
                using (SKPaint stp = SpyTheme.MakeText(SpyTheme.MonoBold, 10 * k, col))
                    SpyTheme.DrawText(c, SpyTheme.Ellipsize(status, stp, cellW - 50 * k), cell.Right - 10 * k, cell.Top + 20 * k, stp, 2);
                using (SKPaint qp = SpyTheme.MakeText(SpyTheme.Sans, 12 * k, new SKColor(159, 186, 211)))
                    c.DrawText(SpyTheme.Ellipsize(StripRead(d.sQuestion), qp, cellW - 20 * k), cell.Left + 10 * k, cell.Top + 40 * k, qp);
                using (SKPaint bp = SpyTheme.MakeFill(col))
                    c.DrawRoundRect(new SKRect(cell.Left + 10 * k, cell.Bottom - 12 * k, cell.Right - 10 * k, cell.Bottom - 9 * k), 1.5f * k, 1.5f * k, bp);
            }
        }

        /// <summary>
        /// A measured space that autoranges the way an analogue channel
        /// does: it opens onto the data, widens at once when the signal
        /// leaves the central band, and otherwise drifts closed on a slow
        /// time constant.
        /// </summary>
        private class LaneScale
        {
            /// <summary>
            /// The smallest span the autoranging methods open to, however flat the data.
            /// </summary>
            public readonly float MinRange;
            /// <summary>
            /// NaN marks an unset scale. Norm returns 0.5 until a range exists.
            /// </summary>
            public float Min = float.NaN, Max = float.NaN;

            public LaneScale(float minRange)
            {
                MinRange = minRange;
            }

            /// <summary>
            /// The plain overload uses headroom 1, no extra allowance and shrinking enabled.
            /// </summary>
            public void Update(float lo, float hi)
            {
                Update(lo, hi, 1, 0, true);
            }

            /// <summary>
            /// headroom scales the working range; extra is an absolute allowance;
            /// allowShrink lets the range drift closed when the data fills less
            /// than half of it.
            /// </summary>
            public void Update(float lo, float hi, float headroom, float extra, bool allowShrink)
            {
                // Each call aims at the data's midpoint with a half-span of max(data half,
                // MinRange half) × 1.18 × headroom + extra. lo 100, hi 110 with MinRange 20 wants
                // 93.2..116.8.
                if (float.IsNaN(lo) || float.IsNaN(hi) || lo > hi) return;
                float mid = (lo + hi) / 2;
                float half = Math.Max((hi - lo) / 2, MinRange / 2) * 1.18f * headroom + extra;
                float wantMin = mid - half, wantMax = mid + half;

                // The first valid call jumps straight to the wanted range.
                if (float.IsNaN(Min)) { Min = wantMin; Max = wantMax; return; }
                float range = Max - Min;

                // Data within 3% of either edge moves that edge a quarter of the way out each
                // call. A clipped call never narrows the range.
                bool clipped = lo < Min + range * 0.03f || hi > Max - range * 0.03f;
                // Shrinking happens only when the wanted span is under half the current span, and
                // then at 0.8% per call.
                bool mostlyEmpty = (wantMax - wantMin) < range * 0.5f;

                if (clipped)
                {
                    if (wantMin < Min) Min += (wantMin - Min) * 0.25f;
                    if (wantMax > Max) Max += (wantMax - Max) * 0.25f;
                }
                else if (mostlyEmpty && allowShrink)
                {
                    Min += (wantMin - Min) * 0.008f;
                    Max += (wantMax - Max) * 0.008f;
                }
            }

            /// <summary>Widens the range past any new extreme, never narrows it.</summary>
            public void UpdateGrowOnly(float lo, float hi)
            {
                // The first call opens a 1.18× range around the data. After that, an extreme
                // outside the range pushes that edge past it by 12% of the current span.
                if (float.IsNaN(lo) || float.IsNaN(hi) || lo > hi) return;
                if (float.IsNaN(Min))
                {
                    float mid = (lo + hi) / 2;
                    float half = Math.Max((hi - lo) / 2, MinRange / 2) * 1.18f;
                    Min = mid - half;
                    Max = mid + half;
                    return;
                }
                float margin = (Max - Min) * 0.12f;
                if (lo < Min) Min = lo - margin;
                if (hi > Max) Max = hi + margin;
            }

            /// <summary>
            /// Moves each edge 18% of the way toward the wanted range per call, and only outward,
            /// because Min and Max are compared with their current values.
            /// </summary>
            public void EaseTo(float lo, float hi, float headroom, float extra)
            {
                if (float.IsNaN(lo) || float.IsNaN(hi) || lo > hi) return;
                float mid = (lo + hi) / 2;
                float half = Math.Max((hi - lo) / 2, MinRange / 2) * 1.18f * headroom + extra;
                if (float.IsNaN(Min))
                {
                    Min = mid - half;
                    Max = mid + half;
                    return;
                }
                Min += (Math.Min(Min, mid - half) - Min) * 0.18f;
                Max += (Math.Max(Max, mid + half) - Max) * 0.18f;
            }

            public float Norm(float v)
            {
                // An unset or nearly zero range maps everything to the middle. Other values are
                // clamped to 0..1, so off-scale readings pin to the lane edge.
                if (float.IsNaN(Min) || Max - Min < 0.0001f) return 0.5f;
                float n = (v - Min) / (Max - Min);
                return n < 0 ? 0 : (n > 1 ? 1 : n);
            }
        }
    }
}
