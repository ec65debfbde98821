/*
 * Supplies two parallel palettes, SKColor values for surfaces painted on an SKCanvas and
 * System.Drawing colours for stock WinForms controls, plus lazily loaded typefaces, paint
 * factories and canvas helpers for text, arrows, panels, glow dots and a logo. The helpers build
 * their own paints and dispose them. Paints returned by the Make* factories belong to the caller
 * to dispose. Shared static state is limited to the four cached typefaces and the blur-filter
 * dictionary, both filled on first use. ApplyDark walks a control tree and recolours each control
 * by type, and ToolStrips get a renderer backed by SpyColorTable.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SkiaSharp;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// Central command-center palette + shared SkiaSharp drawing helpers.
    /// Deep navy base, cool cyan command accent, green = truth, red/magenta = lie,
    /// warm amber = sweat, blue = breathing - each mapped to its polygraph trace.
    /// </summary>
    public static class SpyTheme
    {
        // ---------- Colors (SkiaSharp) ----------
        public static readonly SKColor Bg         = new SKColor(0x04, 0x07, 0x0C);
        public static readonly SKColor Header     = new SKColor(0x05, 0x0A, 0x12);
        public static readonly SKColor Panel      = new SKColor(0x05, 0x0B, 0x14);
        public static readonly SKColor PanelDeep  = new SKColor(0x06, 0x0C, 0x15);
        public static readonly SKColor Border     = new SKColor(0x12, 0x30, 0x4A);
        public static readonly SKColor BorderBright = new SKColor(0x2B, 0x58, 0x78);
        public static readonly SKColor GridMinor  = new SKColor(0x0B, 0x1E, 0x30);
        public static readonly SKColor GridMajor  = new SKColor(0x12, 0x33, 0x52);
        public static readonly SKColor LaneLine   = new SKColor(0x1B, 0x4A, 0x6E);

        public static readonly SKColor Text       = new SKColor(0xCF, 0xE8, 0xFF);
        public static readonly SKColor TextBright = new SKColor(0xF2, 0xF9, 0xFF);
        public static readonly SKColor TextDim    = new SKColor(0x8F, 0xB0, 0xCC);
        public static readonly SKColor TextMuted  = new SKColor(0x6F, 0x8F, 0xAB);

        public static readonly SKColor Cyan       = new SKColor(0x22, 0xD3, 0xEE); // command accent
        /// <summary>
        /// Several accents share exact RGB values: Pulse equals Lie, Sweat equals Inconclusive, and
        /// Control equals TextMuted, so those pairs render identically wherever both appear.
        /// </summary>
        public static readonly SKColor Pulse      = new SKColor(0xFF, 0x5A, 0x6E); // PPG
        public static readonly SKColor Breath     = new SKColor(0x38, 0xBD, 0xF8); // breathing
        public static readonly SKColor Sweat      = new SKColor(0xFB, 0xBF, 0x24); // GSR
        public static readonly SKColor Truth      = new SKColor(0x34, 0xD3, 0x99);
        public static readonly SKColor Lie        = new SKColor(0xFF, 0x5A, 0x6E);
        public static readonly SKColor Inconclusive = new SKColor(0xFB, 0xBF, 0x24);
        public static readonly SKColor Pending    = new SKColor(0x3B, 0x5A, 0x75);
        public static readonly SKColor Control    = new SKColor(0x6F, 0x8F, 0xAB);
        public static readonly SKColor BodyLanguage = new SKColor(0xE8, 0x79, 0xF9);
        public static readonly SKColor Buzzer     = new SKColor(0xFB, 0x92, 0x3C);

        // ---------- Windows Forms colors ----------
        public static readonly System.Drawing.Color WBg     = System.Drawing.Color.FromArgb(4, 7, 12);
        /// <summary>
        /// WBg, WText, WTextDim and WCyan carry the same RGB as Bg, Text, TextDim and Cyan, and
        /// WBorder matches BorderBright rather than Border. WPanel (7,17,28) is slightly lighter
        /// than the Skia Panel (5,11,20).
        /// </summary>
        public static readonly System.Drawing.Color WPanel  = System.Drawing.Color.FromArgb(7, 17, 28);
        public static readonly System.Drawing.Color WInput  = System.Drawing.Color.FromArgb(6, 12, 21);
        public static readonly System.Drawing.Color WBorder = System.Drawing.Color.FromArgb(43, 88, 120);
        public static readonly System.Drawing.Color WText   = System.Drawing.Color.FromArgb(207, 232, 255);
        public static readonly System.Drawing.Color WTextDim= System.Drawing.Color.FromArgb(143, 176, 204);
        public static readonly System.Drawing.Color WCyan   = System.Drawing.Color.FromArgb(34, 211, 238);
        public static readonly System.Drawing.Color WCyanDark = System.Drawing.Color.FromArgb(7, 36, 51);
        public static readonly System.Drawing.Color WHover  = System.Drawing.Color.FromArgb(11, 46, 66);

        // ---------- Typography ----------
        public const string MonoFontName = "Consolas";
        public const string SansFontName = "Segoe UI";

        /// <summary>
        /// Each field stays null until its property is first read. The property then stores the
        /// result of LoadTypeface through ??=-style assignment, so later reads reuse the same
        /// instance.
        /// </summary>
        private static SKTypeface mono, monoBold, sans, sansBold;

        public static SKTypeface Mono
        {
            get { return mono ?? (mono = LoadTypeface(MonoFontName, SKFontStyle.Normal)); }
        }
        public static SKTypeface MonoBold
        {
            get { return monoBold ?? (monoBold = LoadTypeface(MonoFontName, SKFontStyle.Bold)); }
        }
        public static SKTypeface Sans
        {
            get { return sans ?? (sans = LoadTypeface(SansFontName, SKFontStyle.Normal)); }
        }
        public static SKTypeface SansBold
        {
            get { return sansBold ?? (sansBold = LoadTypeface(SansFontName, SKFontStyle.Bold)); }
        }

        private static SKTypeface LoadTypeface(string family, SKFontStyle style)
        {
            SKTypeface tf = null;
            // Any exception from the family lookup is swallowed, and a null result or an exception
            // both fall back to SKTypeface.Default.
            try { tf = SKTypeface.FromFamilyName(family, style); } catch { }
            return tf ?? SKTypeface.Default;
        }

        // ---------- Shared drawing helpers ----------
        private static readonly Dictionary<int, SKMaskFilter> blurCache = new Dictionary<int, SKMaskFilter>();

        /// <summary>Cached soft blur filter for neon glow effects.</summary>
        public static SKMaskFilter Blur(float sigma)
        {
            // Sigma is quantised to quarter steps so nearby values share one cached filter. For
            // example, 1.3 becomes key 5 and sigma 1.25. Zero or negative sigma clamps to key 1
            // (sigma 0.25). Returned filters are shared across callers, so disposing one would
            // break later lookups of that key.
            int key = (int)Math.Round(sigma * 4);
            if (key < 1) key = 1;
            SKMaskFilter f;
            if (!blurCache.TryGetValue(key, out f))
            {
                f = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, key / 4f);
                blurCache[key] = f;
            }
            return f;
        }

        /// <summary>
        /// Keeps the RGB channels and replaces alpha, so WithAlpha(Cyan, 170) gives a translucent
        /// cyan whatever the input's original alpha was.
        /// </summary>
        public static SKColor WithAlpha(SKColor c, byte a) { return new SKColor(c.Red, c.Green, c.Blue, a); }

        /// <summary>
        /// Returns a new anti-aliased fill paint, which the caller owns and must dispose.
        /// </summary>
        public static SKPaint MakeFill(SKColor c)
        {
            return new SKPaint { Color = c, IsAntialias = true, Style = SKPaintStyle.Fill };
        }

        /// <summary>
        /// Round joins and caps soften polyline corners and line ends, and the logo and any traces
        /// drawn with this paint rely on that. The caller disposes the returned paint.
        /// </summary>
        public static SKPaint MakeStroke(SKColor c, float width)
        {
            return new SKPaint
            {
                Color = c,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = width,
                StrokeJoin = SKStrokeJoin.Round,
                StrokeCap = SKStrokeCap.Round
            };
        }

        public static SKPaint MakeText(SKTypeface tf, float size, SKColor c)
        {
            return new SKPaint { Typeface = tf, TextSize = size, Color = c, IsAntialias = true, SubpixelText = true };
        }

        /// <summary>Draws text; align 0=left,1=center,2=right. Returns measured width.</summary>
        public static float DrawText(SKCanvas canvas, string text, float x, float y, SKPaint paint, int align)
        {
            // Null or empty text draws nothing and reports width 0. Any align value other than 1
            // or 2 behaves as left.
            if (string.IsNullOrEmpty(text)) return 0f;
            // For example, a width of 40 with x=100 starts the text at 80 when centred (align 1)
            // or at 60 when right-aligned (align 2). y stays the baseline.
            float w = paint.MeasureText(text);
            if (align == 1) x -= w / 2f;
            else if (align == 2) x -= w;
            canvas.DrawText(text, x, y, paint);
            return w;
        }

        public static string Ellipsize(string text, SKPaint paint, float maxWidth)
        {
            // Null comes back as null and empty as empty. Text that already fits is returned
            // unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            if (paint.MeasureText(text) <= maxWidth) return text;
            int len = text.Length;
            while (len > 0 && paint.MeasureText(text.Substring(0, len) + "...") > maxWidth) len--;
            // TrimEnd removes a space left before the dots. Trimming only narrows a prefix that
            // already fitted, so the result stays within maxWidth.
            return len <= 0 ? "" : text.Substring(0, len).TrimEnd() + "...";
        }

        /// <summary>Word-wraps text into lines that fit maxWidth (max maxLines lines).</summary>
        public static List<string> WrapText(string text, SKPaint paint, float maxWidth, int maxLines)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(text)) return lines;
            // CR is dropped, and each LF becomes a standalone "\n" token surrounded by spaces.
            // "a\n\nb" therefore splits into a, \n, empty, \n, b, giving the lines "a", "" and "b"
            // with the blank line kept.
            string[] words = text.Replace("\r", "").Replace("\n", " \n ").Split(' ');
            string cur = "";
            foreach (string w in words)
            {
                if (w == "\n") { lines.Add(cur); cur = ""; continue; }
                // Empty tokens come from repeated spaces and are skipped rather than producing
                // extra gaps.
                if (w.Length == 0) continue;
                string test = cur.Length == 0 ? w : cur + " " + w;
                // A single word wider than maxWidth is still placed on an empty line whole. It
                // overflows rather than being broken mid-word.
                if (paint.MeasureText(test) <= maxWidth || cur.Length == 0) cur = test;
                else { lines.Add(cur); cur = w; }
            }
            if (cur.Length > 0) lines.Add(cur);
            // Surplus lines are cut. The last kept line absorbs the next line and is ellipsized,
            // so the "..." shows that text was lost. maxLines must be at least 1 whenever any line
            // is produced, because the index maxLines - 1 is used.
            if (lines.Count > maxLines)
            {
                var capped = lines.GetRange(0, maxLines);
                capped[maxLines - 1] = Ellipsize(capped[maxLines - 1] + " " + lines[maxLines], paint, maxWidth);
                return capped;
            }
            return lines;
        }

        /// <summary>Filled arrow centered at (ax,ay); up = pointing up, else down.</summary>
        public static void DrawArrow(SKCanvas c, float ax, float ay, float s, bool up, SKColor col)
        {
            // Canvas y grows downward, so "up" negates the offsets. The tip sits at ay+sign*s, the
            // wings 0.4s behind it, the shaft is 0.7s wide, and the tail is at ay-sign*s. With
            // s=10 pointing up at (50,50), the tip is at (50,40), the wings span x 40..60 at y 54,
            // and the tail ends at y 60.
            float sign = up ? -1 : 1;
            using (var p = MakeFill(col))
            using (var path = new SKPath())
            {
                path.MoveTo(ax,               ay + sign * s);
                path.LineTo(ax - s,           ay - sign * s * 0.4f);
                path.LineTo(ax - s * 0.35f,   ay - sign * s * 0.4f);
                path.LineTo(ax - s * 0.35f,   ay - sign * s);
                path.LineTo(ax + s * 0.35f,   ay - sign * s);
                path.LineTo(ax + s * 0.35f,   ay - sign * s * 0.4f);
                path.LineTo(ax + s,           ay - sign * s * 0.4f);
                // Returning to the tip closes the outline without an explicit Close call, which
                // the fill needs.
                path.LineTo(ax,               ay + sign * s);
                c.DrawPath(path, p);
            }
        }

        // ---------- Common panel chrome ----------
        public static void DrawPanel(SKCanvas canvas, SKRect r, SKColor fill, SKColor border, float radius)
        {
            using (var fillP = MakeFill(fill))
                canvas.DrawRoundRect(r, radius, radius, fillP);
            // The stroke is inset half a pixel so that the 1px line, which is centred on its path,
            // lies inside r instead of straddling its edge. It is drawn after the fill so it sits
            // on top.
            using (var borderP = MakeStroke(border, 1f))
                canvas.DrawRoundRect(new SKRect(r.Left + 0.5f, r.Top + 0.5f, r.Right - 0.5f, r.Bottom - 0.5f), radius, radius, borderP);
        }

        /// <summary>Small glowing status dot.</summary>
        public static void DrawGlowDot(SKCanvas canvas, float x, float y, float r, SKColor c, bool effects)
        {
            // With effects on, a blurred halo at twice the radius and alpha 170 is drawn first, so
            // the solid core painted afterwards covers its centre. With effects off, only the
            // solid core is drawn.
            if (effects)
            {
                using (var gp = MakeFill(WithAlpha(c, 170)))
                {
                    gp.MaskFilter = Blur(r);
                    canvas.DrawCircle(x, y, r * 2f, gp);
                }
            }
            using (var p = MakeFill(c))
                canvas.DrawCircle(x, y, r, p);
        }

        /// <summary>Vector cyan 'lie detector' logo: target reticle with a baseline->pulse trace.</summary>
        public static void DrawLogo(SKCanvas canvas, float x, float y, float size)
        {
            // The logo is laid out on a 26-unit square whose top-left corner is (x,y). The ring is
            // centred at 13,13 with radius 11. For example, size 52 gives s=2, a 3.2px stroke and
            // a 22px ring radius.
            float s = size / 26f;
            using (var p = MakeStroke(Cyan, 1.6f * s))
            {
                canvas.DrawCircle(x + 13 * s, y + 13 * s, 11 * s, p);
                using (var path = new SKPath())
                {
                    path.MoveTo(x + 3 * s,  y + 13 * s);
                    path.LineTo(x + 8 * s,  y + 13 * s);
                    path.LineTo(x + 10 * s, y + 8 * s);
                    path.LineTo(x + 13 * s, y + 18 * s);
                    path.LineTo(x + 16 * s, y + 6 * s);
                    path.LineTo(x + 18 * s, y + 13 * s);
                    path.LineTo(x + 23 * s, y + 13 * s);
                    canvas.DrawPath(path, p);
                }
            }
        }

        // ---------- Windows Forms theming ----------

        /// <summary>Theme a WinForms control tree to the Spy palette.</summary>
        /// <param name="fontScale">multiply existing font sizes (0 = keep)</param>
        public static void ApplyDark(Control root, float fontScale)
        {
            // Pre-order recursion styles a parent before its children and covers only the controls
            // present at call time, so controls added later stay unstyled. A fontScale of 0 or
            // less keeps fonts. A positive scale multiplies the current size, so repeating the
            // call compounds it.
            ApplyOne(root, fontScale);
            foreach (Control c in root.Controls)
                ApplyDark(c, fontScale);
        }

        private static System.Drawing.Font ScaledFont(System.Drawing.Font f, float scale, bool forceMono)
        {
            // Only a forced mono request or a family whose name contains "Courier" maps to
            // Consolas, and every other family becomes Segoe UI. The size is floored at 8pt, so
            // 9pt scaled by 0.8 (7.2) becomes 8. The call in ApplyOne passes forceMono as false.
            return new System.Drawing.Font(
                (forceMono || f.FontFamily.Name.IndexOf("Courier", StringComparison.OrdinalIgnoreCase) >= 0)
                    ? MonoFontName : SansFontName,
                Math.Max(8f, f.SizeInPoints * scale),
                f.Style,
                System.Drawing.GraphicsUnit.Point);
        }

        private static void ApplyOne(Control c, float fontScale)
        {
            // Returning here skips only this control's own styling. ApplyDark still recurses into
            // its children.
            if (c is SkiaPanel) return; // Skia-drawn surface

            // Containers keep their font, and only leaf controls receive their own scaled Font
            // instance.
            bool containerOnly = c is Form || c is Panel || c is UserControl || c is GroupBox;
            if (fontScale > 0f && !containerOnly)
                c.Font = ScaledFont(c.Font, fontScale, false);

            if (c is Form || c is Panel || c is UserControl || c is GroupBox)
            {
                c.BackColor = WBg;
                c.ForeColor = WText;
            }
            else if (c is Button)
            {
                var b = (Button)c;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = WBorder;
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.MouseOverBackColor = WHover;
                b.FlatAppearance.MouseDownBackColor = WCyanDark;
                b.BackColor = WPanel;
                b.ForeColor = WText;
                b.UseVisualStyleBackColor = false;
                b.Cursor = Cursors.Hand;
                // Scaling ran earlier, so this bold Consolas font keeps the already-scaled point
                // size. Buttons that show an image keep their scaled font family.
                if (b.Image == null)
                    b.Font = new System.Drawing.Font(MonoFontName, b.Font.SizeInPoints, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            }
            else if (c is TextBox || c is ListBox || c is ComboBox)
            {
                c.BackColor = WInput;
                c.ForeColor = WText;
                if (c is TextBox) ((TextBox)c).BorderStyle = BorderStyle.FixedSingle;
                if (c is ListBox) ((ListBox)c).BorderStyle = BorderStyle.FixedSingle;
            }
            else if (c is RadioButton || c is CheckBox)
            {
                c.ForeColor = WText;
                // Transparent backgrounds let the parent's WBg show through.
                c.BackColor = System.Drawing.Color.Transparent;
                var cb = (ButtonBase)c;
                cb.FlatStyle = FlatStyle.Standard;
                cb.Cursor = Cursors.Hand;
            }
            else if (c is LinkLabel)
            {
                var ll = (LinkLabel)c;
                ll.LinkColor = WCyan;
                ll.ActiveLinkColor = System.Drawing.Color.White;
                ll.VisitedLinkColor = WCyan;
                ll.BackColor = System.Drawing.Color.Transparent;
            }
            else if (c is Label)
            {
                c.ForeColor = WText;
                c.BackColor = System.Drawing.Color.Transparent;
            }
            else if (c is TrackBar)
            {
                c.BackColor = WBg;
            }
            else if (c is MenuStrip || c is StatusStrip || c is ToolStrip)
            {
                // MenuStrip and StatusStrip both derive from ToolStrip, so this cast holds for all
                // three types tested.
                var ts = (ToolStrip)c;
                // Each strip gets a new renderer and colour table. The table's colours drive the
                // strip's gradients, borders and highlights, and BackColor alone would not set
                // them.
                ts.Renderer = new ToolStripProfessionalRenderer(new SpyColorTable());
                ts.BackColor = WPanel;
                ts.ForeColor = WText;
                // Items present now are styled, including nested drop-downs, through
                // ThemeToolStripItem.
                foreach (ToolStripItem item in ts.Items)
                    ThemeToolStripItem(item);
            }
        }

        private static void ThemeToolStripItem(ToolStripItem item)
        {
            item.ForeColor = WText;
            var dd = item as ToolStripDropDownItem;
            // Only drop-down items have sub-items. The recursion colours each level's drop-down
            // background and then its children.
            if (dd != null)
            {
                dd.DropDown.BackColor = WPanel;
                foreach (ToolStripItem sub in dd.DropDownItems)
                    ThemeToolStripItem(sub);
            }
        }

        /// <summary>Accent-border button (filled or outline) used by the launcher menus.</summary>
        public static void StyleButton(Button b, System.Drawing.Color accent, bool filled)
        {
            // ApplyDark's Button branch overwrites the border, back colour, hover colours and font
            // set here. StyleButton therefore has to run after any ApplyDark pass that reaches
            // this button.
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = accent;
            b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
            // The font is a fixed 11pt, independent of any fontScale used by ApplyDark.
            b.Font = new System.Drawing.Font(MonoFontName, 11f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            if (filled)
            {
                b.BackColor = accent;
                // Dark WBg text on the solid accent keeps the label readable.
                b.ForeColor = WBg;
                b.FlatAppearance.MouseOverBackColor = ControlPaint.Light(accent, 0.3f);
                b.FlatAppearance.MouseDownBackColor = ControlPaint.Dark(accent, 0.1f);
            }
            else
            {
                // Outline buttons use integer fractions of the accent with alpha forced to 255.
                // For WCyan (34,211,238), the background is (4,26,29), the hover colour /4 is
                // (8,52,59) and the pressed colour /3 is (11,70,79).
                b.BackColor = System.Drawing.Color.FromArgb(255, accent.R / 8, accent.G / 8, accent.B / 8);
                b.ForeColor = ControlPaint.LightLight(accent);
                b.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(255, accent.R / 4, accent.G / 4, accent.B / 4);
                b.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(255, accent.R / 3, accent.G / 3, accent.B / 3);
            }
        }

        /// <summary>Convert SkiaSharp color to System.Drawing color.</summary>
        public static System.Drawing.Color ToColor(SKColor c)
        {
            // Alpha is carried across, so ToColor(Cyan) yields the same ARGB as WCyan.
            return System.Drawing.Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue);
        }
    }

    /// <summary>Dark theme (ToolStrip) palette for menu/status strips.</summary>
    public class SpyColorTable : ProfessionalColorTable
    {
        /// <summary>
        /// Each override returns a WinForms palette colour. Gradient begin, middle and end share
        /// one value, so the professional renderer paints flat fills instead of gradients.
        /// </summary>
        public override System.Drawing.Color MenuStripGradientBegin { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color MenuStripGradientEnd { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color ToolStripDropDownBackground { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color ImageMarginGradientBegin { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color ImageMarginGradientMiddle { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color ImageMarginGradientEnd { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color MenuBorder { get { return SpyTheme.WBorder; } }
        /// <summary>
        /// The highlighted menu item is outlined in cyan over the WHover fill.
        /// </summary>
        public override System.Drawing.Color MenuItemBorder { get { return SpyTheme.WCyan; } }
        public override System.Drawing.Color MenuItemSelected { get { return SpyTheme.WHover; } }
        public override System.Drawing.Color MenuItemSelectedGradientBegin { get { return SpyTheme.WHover; } }
        public override System.Drawing.Color MenuItemSelectedGradientEnd { get { return SpyTheme.WHover; } }
        public override System.Drawing.Color MenuItemPressedGradientBegin { get { return SpyTheme.WCyanDark; } }
        public override System.Drawing.Color MenuItemPressedGradientMiddle { get { return SpyTheme.WCyanDark; } }
        public override System.Drawing.Color MenuItemPressedGradientEnd { get { return SpyTheme.WCyanDark; } }
        public override System.Drawing.Color SeparatorDark { get { return SpyTheme.WBorder; } }
        /// <summary>
        /// The light separator line matches the panel, so only the SeparatorDark line stands out.
        /// </summary>
        public override System.Drawing.Color SeparatorLight { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color StatusStripGradientBegin { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color StatusStripGradientEnd { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color ToolStripBorder { get { return SpyTheme.WBorder; } }
        public override System.Drawing.Color ToolStripGradientBegin { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color ToolStripGradientMiddle { get { return SpyTheme.WPanel; } }
        public override System.Drawing.Color ToolStripGradientEnd { get { return SpyTheme.WPanel; } }
    }
}
