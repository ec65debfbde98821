/*
 * Draws one of two fixed help screens with SkiaSharp, chosen by the Kind passed to the
 * constructor. The paint handler derives a scale k from the panel width, draws the shared title,
 * subtitle and rule, then passes the remaining rectangle to drawPrep or drawConnect. drawPrep lays
 * out numbered steps in three columns or a single stack, using drawStep, which returns the next y.
 * drawConnect draws three sensor cards, each with a drawIcon glyph, above a keyboard-shortcut
 * panel. All text comes from UiText keys.
 */
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// Two information screens: Exam Preparation and Connecting The Subject (each sensor is
    /// shown in its own color).
    /// </summary>
    public class InstructionPanel : SkiaPanel
    {
        public enum Kind { ExamPrep, ConnectSubject }

        private readonly Kind kind;

        public InstructionPanel(Kind kind)
        {
            this.kind = kind;
            BackColor = SpyTheme.ToColor(SpyTheme.Panel);
            PaintSurface += paint;
        }

        private void paint(object sender, SkiaPaintEventArgs e)
        {
            SKCanvas c = e.Canvas;
            c.Clear(SpyTheme.Panel);
            // Every size on the screen is multiplied by k, which is width/900 clamped to 0.6–2.0.
            // For example, 1350 px gives 1.5, 300 px is raised to 0.6 and 2000 px is capped at
            // 2.0.
            float k = Math.Max(0.6f, Math.Min(2.0f, e.Width / 900f));

            string title = UiText.T(kind == Kind.ExamPrep ? "PREP_HEAD" : "CONN_HEAD");
            string sub = UiText.T(kind == Kind.ExamPrep ? "PREP_SUB" : "CONN_SUB");
            // y is a text baseline. At k = 1 the title sits at 30, the subtitle at 54 and the rule
            // at 70, and the body starts at 92.
            float y = 30 * k;
            using (SKPaint p = SpyTheme.MakeText(SpyTheme.SansBold, 26 * k, SpyTheme.TextBright))
                c.DrawText(title, 0, y, p);
            y += 24 * k;
            using (SKPaint p = SpyTheme.MakeText(SpyTheme.Sans, 14 * k, SpyTheme.TextDim))
                c.DrawText(sub, 0, y, p);
            y += 16 * k;
            using (SKPaint rule = SpyTheme.MakeStroke(SpyTheme.Border, 1))
                c.DrawLine(0, y, e.Width, y, rule);
            // Drawn after the full-width rule on the same y, so the short cyan accent covers the
            // rule's first 90k.
            using (SKPaint star = SpyTheme.MakeStroke(SpyTheme.Cyan, 2 * k))
                c.DrawLine(0, y, 90 * k, y, star);
            y += 22 * k;

            SKRect body = new SKRect(0, y, e.Width, e.Height);
            if (kind == Kind.ExamPrep)
                drawPrep(c, body, k);
            else
                drawConnect(c, body, k);
        }

        // ------------------------------------------------ exam preparation
        private void drawPrep(SKCanvas c, SKRect r, float k)
        {
            // In each inner array, the first key is the section heading and the rest are step
            // keys. The shared counter numbers the steps 1 to 8 across all sections.
            string[][] sections =
            {
                new[] { "PREP_SEC1", "PREP_1", "PREP_2", "PREP_3" },
                new[] { "PREP_SEC2", "PREP_4", "PREP_5", "PREP_6" },
                new[] { "PREP_SEC3", "PREP_7", "PREP_8" },
            };
            // Example at k = 1 on a 900-wide body: the layout is wide, with three columns of (900
            // − 64) / 3 ≈ 278.7. Below 700k everything stacks in one full-width column.
            bool wide = r.Width > 700 * k;
            float gap = 32 * k;
            float colW = wide ? (r.Width - gap * 2) / 3f : r.Width;
            float x = r.Left, y = r.Top;
            int number = 1;
            for (int s = 0; s < sections.Length; s++)
            {
                // In wide mode each later section restarts at the top of its own column. In
                // stacked mode y carries on from the previous section.
                if (wide && s > 0)
                {
                    x = r.Left + s * (colW + gap);
                    y = r.Top;
                }
                if (wide)
                {
                    using (SKPaint sep = SpyTheme.MakeStroke(SpyTheme.Border, 1))
                    {
                        // Puts a vertical separator in the middle of the gap before columns 2 and
                        // 3.
                        if (s > 0) c.DrawLine(x - gap / 2f, r.Top, x - gap / 2f, r.Bottom - 10 * k, sep);
                    }
                }
                using (SKPaint head = SpyTheme.MakeText(SpyTheme.MonoBold, 11.5f * k, SpyTheme.Cyan))
                    c.DrawText(UiText.T(sections[s][0]), x, y + 4 * k, head);
                y += 16 * k;
                for (int i = 1; i < sections[s].Length; i++)
                {
                    // drawStep returns the y where the next step begins, which chains the steps
                    // down the column.
                    y = drawStep(c, x, y, colW, number++, UiText.T(sections[s][i]), k);
                }
                y += 10 * k;
            }
        }

        /// <summary>
        /// Draws a numbered ring of radius 13k with the wrapped text indented past it. Row height
        /// is the larger of the ring diameter and the line count × 21k, plus a 12k margin. At k =
        /// 1, two lines give max(26, 42) + 12 = 54 px, and one line gives 26 + 12 = 38.
        /// </summary>
        private float drawStep(SKCanvas c, float x, float y, float w, int number, string text, float k)
        {
            float r = 13 * k;
            float textX = x + r * 2 + 12 * k;
            using (SKPaint p = SpyTheme.MakeText(SpyTheme.Sans, 15.5f * k, SpyTheme.Text))
            {
                // Wrap width is the column width minus the ring-and-padding indent, so the text
                // never runs under the number.
                List<string> lines = SpyTheme.WrapText(text, p, w - (textX - x), 3);
                float line = 21 * k;
                float rowH = Math.Max(r * 2, lines.Count * line);
                float cyNum = y + r + 4 * k;
                using (SKPaint ring = SpyTheme.MakeStroke(SpyTheme.WithAlpha(SpyTheme.Cyan, 200), 1.6f * k))
                    c.DrawCircle(x + r, cyNum, r, ring);
                using (SKPaint np = SpyTheme.MakeText(SpyTheme.MonoBold, 12.5f * k, SpyTheme.Cyan))
                    SpyTheme.DrawText(c, number.ToString(), x + r, cyNum + 4.5f * k, np, 1);
                // A single line gets a baseline near the ring's center (y + 22.5 at k = 1, with
                // the center at y + 17). Multi-line text starts higher, at y + 19k, so the block
                // spans the ring.
                float yy = y + 4 * k + (lines.Count == 1 ? r + 5.5f * k : 15 * k);
                foreach (string ln in lines)
                {
                    c.DrawText(ln, textX, yy, p);
                    yy += line;
                }
                return y + rowH + 12 * k;
            }
        }

        // --------------------------------------------------- connecting
        private void drawConnect(SKCanvas c, SKRect r, float k)
        {
            // Index 0, 1 and 2 selects the breath, pulse and sweat card in these three arrays and
            // in drawIcon.
            string[] titles = { UiText.T("BREATH"), UiText.T("PULSE"), UiText.T("SWEAT") };
            string[] bodies = { UiText.T("CONN_BREATH"), UiText.T("CONN_PULSE"), UiText.T("CONN_GSR") };
            SKColor[] colors = { SpyTheme.Breath, SpyTheme.Pulse, SpyTheme.Sweat };

            float gap = 16 * k;
            float bottomH = 156 * k;
            // The shortcut panel always gets 156k. The cards take the rest but never less than
            // 150k, so on a short body the shortcut panel extends past r's bottom edge. At k = 1
            // with a 500-high body, topH = 500 − 156 − 16 = 328.
            float topH = Math.Max(150 * k, r.Height - bottomH - gap);
            // Three equal cards share the width left after two gaps. Card i starts at r.Left + i ×
            // (colW + gap).
            float colW = (r.Width - gap * 2) / 3f;

            for (int i = 0; i < 3; i++)
            {
                SKRect cell = new SKRect(r.Left + i * (colW + gap), r.Top, r.Left + i * (colW + gap) + colW, r.Top + topH);
                SpyTheme.DrawPanel(c, cell, SpyTheme.PanelDeep, SpyTheme.Border, 8 * k);
                // Sensor accent stripe on top.
                using (SKPaint stripe = SpyTheme.MakeStroke(colors[i], 2.5f * k))
                    c.DrawLine(cell.Left + 1, cell.Top + 1.5f * k, cell.Right - 1, cell.Top + 1.5f * k, stripe);
                // The icon circle's center is 38k in from the card's left edge and 44k down from
                // its top. The step label and title sit to its right, just above and below that
                // center line.
                float iy = cell.Top + 44 * k;
                float ix = cell.Left + 38 * k;
                using (SKPaint ring = SpyTheme.MakeStroke(SpyTheme.WithAlpha(colors[i], 120), 1.5f * k))
                    c.DrawCircle(ix, iy, 22 * k, ring);
                drawIcon(c, i, ix, iy, 22 * k, colors[i], k);

                using (SKPaint step = SpyTheme.MakeText(SpyTheme.MonoBold, 10.5f * k, SpyTheme.TextMuted))
                    c.DrawText(UiText.T("STEP") + " " + (i + 1), ix + 34 * k, iy - 6 * k, step);
                using (SKPaint t = SpyTheme.MakeText(SpyTheme.MonoBold, 14 * k, colors[i]))
                    c.DrawText(SpyTheme.Ellipsize(titles[i], t, cell.Right - (ix + 34 * k) - 10 * k), ix + 34 * k, iy + 12 * k, t);

                using (SKPaint p = SpyTheme.MakeText(SpyTheme.Sans, 14.5f * k, SpyTheme.Text))
                {
                    float yy = iy + 52 * k;
                    float line = 20 * k;
                    // Counts the baselines that fit from yy down to 12k above the card bottom,
                    // plus one for the first, with a minimum of 1. At k = 1 with topH 328, (316 −
                    // 96) / 20 = 11, so 12 lines.
                    int maxLines = Math.Max(1, (int)((cell.Bottom - 12 * k - yy) / line) + 1);
                    foreach (string ln in SpyTheme.WrapText(bodies[i], p, cell.Width - 32 * k, maxLines))
                    {
                        c.DrawText(ln, cell.Left + 16 * k, yy, p);
                        yy += line;
                    }
                }
            }

            // Keyboard panel under it.
            SKRect bottom = new SKRect(r.Left, r.Top + topH + gap, r.Right, r.Top + topH + gap + bottomH);
            SpyTheme.DrawPanel(c, bottom, SpyTheme.PanelDeep, SpyTheme.Border, 8 * k);
            using (SKPaint head = SpyTheme.MakeText(SpyTheme.MonoBold, 11.5f * k, SpyTheme.Cyan))
                c.DrawText(UiText.T("PREP_SEC2"), bottom.Left + 16 * k, bottom.Top + 24 * k, head);
            // Parallel to keyBodies and keyColors. Entry 3 is empty because that row draws two
            // arrow boxes instead of text, and the i == 3 and i == 4 branches rely on these
            // positions.
            string[] keys = { "SPACE", "B", "X", "", "CTRL+M" };
            string[] keyBodies =
            {
                UiText.T("KEY_SPACE"), UiText.T("KEY_B"), UiText.T("KEY_X"), UiText.T("KEY_UPDOWN"), UiText.T("KEY_CTRLM")
            };
            SKColor[] keyColors = { SpyTheme.TextDim, SpyTheme.BodyLanguage, SpyTheme.Buzzer, SpyTheme.Lie, SpyTheme.Cyan };
            // Row i's baseline is ky + i × rowH, so the five rows fall at 44k to 132k inside the
            // 156k panel.
            float ky = bottom.Top + 44 * k;
            float rowH = 22 * k;
            for (int i = 0; i < keys.Length; i++)
            {
                float x = bottom.Left + 16 * k;
                using (SKPaint kp = SpyTheme.MakeText(SpyTheme.MonoBold, 11.5f * k, keyColors[i]))
                {
                    // The key box is the text width plus 14k of padding, at least 26k wide. The
                    // CTRL+M box is then capped at 66k.
                    float keyW = Math.Max(26 * k, kp.MeasureText(keys[i]) + 14 * k);
                    if (i == 4) keyW = Math.Min(keyW, 66 * k);
                    if (i == 3)
                    {
                        // Arrow keys: two small boxes with drawn arrows.
                        float half = 26 * k;
                        // Two 26k boxes 4k apart. The first is drawn in the Lie color and the
                        // second in the Truth color, and the a == 0 flag tells DrawArrow which way
                        // to point.
                        for (int a = 0; a < 2; a++)
                        {
                            SKColor col = a == 0 ? SpyTheme.Lie : SpyTheme.Truth;
                            SKRect ab = new SKRect(x + a * (half + 4 * k), ky + i * rowH - 13 * k, x + a * (half + 4 * k) + half, ky + i * rowH + 5 * k);
                            SpyTheme.DrawPanel(c, ab, SpyTheme.Header, SpyTheme.WithAlpha(col, 170), 3 * k);
                            SpyTheme.DrawArrow(c, ab.MidX, ab.MidY, 4.5f * k, a == 0, col);
                        }
                    }
                    else
                    {
                        SKRect kr = new SKRect(x, ky + i * rowH - 13 * k, x + keyW, ky + i * rowH + 5 * k);
                        SpyTheme.DrawPanel(c, kr, SpyTheme.Header, SpyTheme.WithAlpha(keyColors[i], 170), 3 * k);
                        SpyTheme.DrawText(c, keys[i], kr.MidX, kr.Bottom - 5 * k, kp, 1);
                    }
                }
                using (SKPaint body = SpyTheme.MakeText(SpyTheme.Sans, 14 * k, SpyTheme.Text))
                    c.DrawText(SpyTheme.Ellipsize(keyBodies[i], body, bottom.Width - 120 * k), x + 74 * k, ky + i * rowH + 1 * k, body);
            }
        }

        /// <summary>Breath / pulse / sweat glyphs inside the sensor circles.</summary>
        private void drawIcon(SKCanvas c, int which, float cx, float cy, float r, SKColor col, float k)
        {
            // which follows the card index from drawConnect: 0 draws the belt-and-wave glyph, 1
            // the pulse trace and anything else the drop. One stroke paint and one path serve
            // whichever glyph is drawn.
            using (SKPaint p = SpyTheme.MakeStroke(col, 2f * k))
            using (SKPath path = new SKPath())
            {
                if (which == 0)
                {
                    // Belt with a breathing wave, drawn as a simple line-art figure.
                    c.DrawLine(cx - r * 0.75f, cy + r * 0.25f, cx + r * 0.75f, cy + r * 0.25f, p);
                    SKRect belt = new SKRect(cx - r * 0.3f, cy + r * 0.05f, cx + r * 0.3f, cy + r * 0.45f);
                    c.DrawRoundRect(belt, 2 * k, 2 * k, p);
                    path.MoveTo(cx - r * 0.6f, cy - r * 0.25f);
                    // Twelve segments sample one full sine period across 1.2r with an amplitude of
                    // 0.22r. The sine is subtracted, so positive values rise on screen.
                    for (int i = 1; i <= 12; i++)
                    {
                        float t = i / 12f;
                        path.LineTo(cx - r * 0.6f + t * r * 1.2f, cy - r * 0.25f - (float)Math.Sin(t * Math.PI * 2) * r * 0.22f);
                    }
                    c.DrawPath(path, p);
                }
                else if (which == 1)
                {
                    // An open polyline: a flat run, one spike up, a deeper dip down, a smaller
                    // rise, then flat again.
                    path.MoveTo(cx - r * 0.7f, cy);
                    path.LineTo(cx - r * 0.3f, cy);
                    path.LineTo(cx - r * 0.15f, cy - r * 0.45f);
                    path.LineTo(cx + r * 0.05f, cy + r * 0.45f);
                    path.LineTo(cx + r * 0.22f, cy - r * 0.2f);
                    path.LineTo(cx + r * 0.32f, cy);
                    path.LineTo(cx + r * 0.7f, cy);
                    c.DrawPath(path, p);
                }
                else
                {
                    // Drop.
                    path.MoveTo(cx, cy - r * 0.55f);
                    path.LineTo(cx + r * 0.32f, cy - r * 0.05f);
                    path.LineTo(cx + r * 0.38f, cy + r * 0.18f);
                    path.LineTo(cx + r * 0.28f, cy + r * 0.40f);
                    path.LineTo(cx, cy + r * 0.52f);
                    path.LineTo(cx - r * 0.28f, cy + r * 0.40f);
                    path.LineTo(cx - r * 0.38f, cy + r * 0.18f);
                    path.LineTo(cx - r * 0.32f, cy - r * 0.05f);
                    // Returning to the starting point closes the drop outline without calling
                    // Close on the path.
                    path.LineTo(cx, cy - r * 0.55f);
                    c.DrawPath(path, p);
                }
            }
        }
    }
}
