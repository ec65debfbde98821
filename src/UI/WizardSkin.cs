/*
 * Moves a form's existing controls into a scaled inner panel that sits in a bordered card, docks a
 * Skia-painted header on top, and keeps the card and any extra controls centered as the window
 * resizes. Apply builds the skin and adds it to a static weak list, so RefreshAll can repaint
 * every live header after a language change. Layout and the header's paint clamp the window size
 * the same way, so the header height and its drawing scale stay in step. The show and navigate
 * helpers switch off MDI client redraw with WM_SETREDRAW, and a static counter lets only the
 * outermost freeze/thaw pair toggle it. WizardHeader keeps the rectangles of the language cells it
 * paints, so later clicks and mouse moves can hit-test them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SkiaSharp;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// Gives a legacy Form the new visual identity: moves its design surface into a
    /// themed card below a Skia-rendered step tracker header.
    /// Designer coordinates are preserved and uniformly scaled.
    /// </summary>
    public class WizardSkin
    {
        /// <summary>
        /// Used only in the header's "STEP n OF" text. The tracker draws one node per entry
        /// returned by StepNames, which has six entries.
        /// </summary>
        public const int StepCount = 6;

        public Form Form;
        public WizardHeader Header;
        public Panel Card;
        public Panel Content;
        /// <summary>
        /// Captured once in Apply. Layout moves the card but never resizes it, so it reads this
        /// size rather than measuring the card again.
        /// </summary>
        private Size cardSize;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "RedrawWindow")]
        private static extern bool RedrawWindow(IntPtr hWnd, IntPtr rcUpdate, IntPtr hrgnUpdate, uint flags);

        /// <summary>
        /// With a wParam of 0 the window stops repainting, and with 1 it may repaint again. Turning
        /// redraw back on does not repaint by itself, which is why each re-enable is followed by
        /// RedrawWindow.
        /// </summary>
        private const int WM_SETREDRAW = 0x000B;
        /// <summary>
        /// These flags are combined below: invalidate, erase backgrounds, include child windows,
        /// paint right away instead of waiting, and repaint the non-client frame too.
        /// </summary>
        private const uint RDW_INVALIDATE = 0x0001;
        private const uint RDW_ERASE = 0x0004;
        private const uint RDW_ALLCHILDREN = 0x0080;
        private const uint RDW_UPDATENOW = 0x0100;
        private const uint RDW_FRAME = 0x0400;

        /// <summary>
        /// Weak references keep this registry from holding skins alive. RefreshAll prunes entries
        /// whose skin was collected or whose form was disposed.
        /// </summary>
        private static readonly List<WeakReference> open = new List<WeakReference>();
        /// <summary>
        /// Parallel lists: belowHeights[i] is the height requested for below[i]. Their widths are
        /// decided in Layout.
        /// </summary>
        private readonly List<Control> below = new List<Control>();
        private readonly List<int> belowHeights = new List<int>();

        /// <summary>Repaints the tracker/header of every wizard (e.g. on language change).</summary>
        public static void RefreshAll()
        {
            // Walks backwards so that RemoveAt does not shift an entry past the loop index and
            // cause it to be skipped.
            for (int i = open.Count - 1; i >= 0; i--)
            {
                WizardSkin s = open[i].Target as WizardSkin;
                if (s == null || s.Form == null || s.Form.IsDisposed)
                    open.RemoveAt(i);
                else
                    s.Header.Invalidate();
            }
        }

        /// <summary>
        /// Returns the first MdiClient among the parent's direct children. It returns null for a
        /// null parent or a form that is not an MDI container, and callers then do nothing.
        /// </summary>
        private static MdiClient FindMdiClient(Form parent)
        {
            if (parent == null) return null;
            foreach (Control c in parent.Controls)
            {
                MdiClient mc = c as MdiClient;
                if (mc != null) return mc;
            }
            return null;
        }

        // Nested freeze/thaw passes are counted: the MdiClient's redraw comes back on
        // only once the outermost pass is done.
        private static int freezeDepth;

        public static void FreezeMdi(Form parent)
        {
            MdiClient mc = FindMdiClient(parent);
            if (mc == null || !mc.IsHandleCreated) return;
            try
            {
                // The post-increment means only the call that takes the depth from 0 to 1 sends
                // the disable message.
                if (freezeDepth++ == 0)
                    SendMessage(mc.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
            }
            catch (Exception ex) { swLog.Error("WizardSkin.FreezeMdi", ex); }
        }

        public static void ThawMdi(Form parent)
        {
            MdiClient mc = FindMdiClient(parent);
            // The zero check keeps an unmatched thaw from driving the counter negative.
            if (mc == null || !mc.IsHandleCreated || freezeDepth == 0) return;
            try
            {
                // Example: two nested freezes leave the depth at 2. The first thaw drops it to 1
                // and does nothing; the second drops it to 0, turns redraw back on and repaints
                // the whole client.
                if (--freezeDepth == 0)
                {
                    SendMessage(mc.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
                    RedrawWindow(mc.Handle, IntPtr.Zero, IntPtr.Zero,
                        RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME);
                }
            }
            catch (Exception ex) { swLog.Error("WizardSkin.ThawMdi", ex); }
        }

        /// <summary>Show a wizard, freezing MDI layout while the new child sizes to the window.</summary>
        public static void ShowChild(Form parent, Form next)
        {
            // The finally block means the thaw still runs if showing the child throws, so the MDI
            // area is not left without redraw.
            FreezeMdi(parent);
            try
            {
                ShowChildMaximized(parent, next);
            }
            finally { ThawMdi(parent); }
        }

        /// <summary>
        /// Shows the next wizard and closes the previous one with MDI layout frozen for the
        /// whole swap (show-then-close, so there's no frame with zero children).
        /// </summary>
        public static void Navigate(Form from, Form next)
        {
            // Read before Close. If it is null, the freeze and thaw return early and next is shown
            // as an ordinary top-level window.
            Form parent = from.MdiParent;
            FreezeMdi(parent);
            try
            {
                // Showing before closing means the MDI client never has zero children during the
                // swap.
                ShowChildMaximized(parent, next);
                from.Close();
            }
            finally { ThawMdi(parent); }
        }

        private static void ShowChildMaximized(Form parent, Form next)
        {
            // Assigned before Show so the window opens inside the MDI client. WindowState is set
            // before Show as well, so the child is created maximized rather than being maximized
            // after it appears.
            next.MdiParent = parent;
            if (parent != null && parent.Icon != null)
                next.Icon = (Icon)parent.Icon.Clone();
            // Create maximized in one shot.
            next.WindowState = FormWindowState.Maximized;
            next.Show();
        }

        /// <summary>
        /// Finds the MdiClient with its own loop, with the same result as FindMdiClient.
        /// </summary>
        private static void MaximizeToClient(Form child)
        {
            if (child == null || child.IsDisposed || child.MdiParent == null) return;
            MdiClient mc = null;
            foreach (Control c in child.MdiParent.Controls)
            {
                if (c is MdiClient) { mc = (MdiClient)c; break; }
            }
            // Restoring to Normal first lets the new Bounds apply to the restored window, and
            // maximizing again then fits it to the current client area.
            child.WindowState = FormWindowState.Normal;
            // The size is clamped to at least 400x300. For example, a 350x250 client area gives
            // 400x300 bounds.
            if (mc != null)
                child.Bounds = new Rectangle(0, 0,
                    Math.Max(400, mc.ClientSize.Width),
                    Math.Max(300, mc.ClientSize.Height));
            child.WindowState = FormWindowState.Maximized;
        }

        /// <summary>Full refresh: re-maximize and invalidate the form's whole visual tree,
        /// with redraw of the form switched off in-between.</summary>
        public static void ForceMaximize(Form child)
        {
            if (child == null || child.IsDisposed || child.MdiParent == null) return;
            try
            {
                // Checked once. Without a handle, the re-maximize still runs but redraw is not
                // toggled and no repaint is forced.
                bool handled = child.IsHandleCreated;
                if (handled)
                    SendMessage(child.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
                try { MaximizeToClient(child); }
                finally
                {
                    if (handled)
                    {
                        SendMessage(child.Handle, WM_SETREDRAW, (IntPtr)1, IntPtr.Zero);
                        RedrawWindow(child.Handle, IntPtr.Zero, IntPtr.Zero,
                            RDW_INVALIDATE | RDW_ERASE | RDW_ALLCHILDREN | RDW_UPDATENOW | RDW_FRAME);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Moves whatever controls the form holds at call time, so controls added afterwards are
        /// neither scaled nor placed in the card. step is zero-based: with step 2, the tracker
        /// ticks nodes 1 and 2, lights node 3 and shows "STEP 3 OF 6".
        /// </summary>
        public static WizardSkin Apply(Form form, int step)
        {
            WizardSkin skin = new WizardSkin();
            skin.Form = form;
            // Application icon from the embedded resource.
            try
            {
                // If the resource is not found, the stream is null and the form keeps its current
                // icon.
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("usbpoly.ico"))
                    if (s != null) form.Icon = new Icon(s);
                form.ShowIcon = true;
            }
            catch { }
            form.SuspendLayout();
            // This is the client size before scaling. The content panel starts at this size so
            // that Scale grows it together with its children.
            Size frameSize = form.ClientSize;
            Panel content = new Panel();
            content.Name = "spyContent";
            content.Size = frameSize;
            // Move the designer controls into the content panel BEFORE scaling/styling, so
            // their explicit Location/Size go through Control.Scale.
            List<Control> moved = new List<Control>();
            // The controls are copied out first because adding one to the panel removes it from
            // form.Controls, which would change the collection while it is being enumerated.
            foreach (Control c in form.Controls) moved.Add(c);
            foreach (Control c in moved) content.Controls.Add(c);
            // Scales the panel and its children's locations and sizes by 1.45. For example,
            // 600x400 becomes 870x580, and a control at (100,40) moves to (145,58).
            content.Scale(new SizeF(1.45f, 1.45f));
            SpyTheme.ApplyDark(content, 1.45f);
            Color pal = SpyTheme.ToColor(SpyTheme.Panel);
            content.BackColor = pal;
            // Only buttons that are direct children of content are matched. Buttons nested inside
            // other containers keep the styling set by ApplyDark.
            foreach (Control c in content.Controls)
            {
                Button b = c as Button;
                if (b != null)
                {
                    // Both butNext and butNext2 get the accent style, but only butNext gets the
                    // dark foreground. The font is set to at least 9 points, so an 8.25-point
                    // button becomes 9.
                    if (b.Name == "butNext" || b.Name == "butNext2")
                        SpyTheme.StyleButton(b, SpyTheme.WCyan, true);
                    else
                        SpyTheme.StyleButton(b, SpyTheme.WBorder, false);
                    b.ForeColor = b.Name == "butNext" ? SpyTheme.WBg : SpyTheme.WText;
                    b.Font = new Font("Consolas", Math.Max(9f, b.Font.SizeInPoints), FontStyle.Bold, GraphicsUnit.Point);
                }
            }

            Panel card = new Panel();
            card.Name = "spyCard";
            card.BackColor = pal;
            // Adds a 28-pixel margin on every side, so an 870x580 content panel gives a 926x636
            // card.
            card.Size = new Size(content.Width + 56, content.Height + 56);
            content.Location = new Point(28, 28);
            card.Controls.Add(content);
            card.Paint += delegate(object s, PaintEventArgs e)
            {
                using (Pen border = new Pen(SpyTheme.ToColor(SpyTheme.Border)))
                    e.Graphics.DrawRectangle(border, 0, 0, card.Width - 1, card.Height - 1);
                using (Pen cyan = new Pen(SpyTheme.WCyan, 2f))
                    e.Graphics.DrawLine(cyan, 0, 1, Math.Min(140, card.Width), 1);
            };
            skin.Content = content;
            skin.Card = card;
            skin.cardSize = card.Size;

            skin.Header = new WizardHeader(form, step);
            skin.Header.Dock = DockStyle.Top;
            // The card is not docked; Layout places it absolutely under the header, which is
            // docked to the top.
            form.Controls.Add(card);
            form.Controls.Add(skin.Header);
            form.BackColor = SpyTheme.WBg;
            form.AutoScroll = true;
            // The minimum width is capped at 900. A 926-wide card gives min(900, 1006) = 900.
            form.MinimumSize = new Size(Math.Min(900, card.Width + 80), 500);
            form.WindowState = FormWindowState.Maximized;

            form.Resize += delegate { skin.Layout(); };
            form.Shown += delegate
            {
                skin.Layout();
                // Re-maximize once the MDI client has its real size (initial show can come
                // before the MDI area is laid out).
                form.BeginInvoke((MethodInvoker)delegate
                {
                    // Nested inside the MDI freeze, ForceMaximize also turns off redraw on the
                    // form itself while it re-maximizes.
                    FreezeMdi(form.MdiParent);
                    try
                    {
                        ForceMaximize(form);
                        skin.Layout();
                    }
                    finally { ThawMdi(form.MdiParent); }
                });
            };
            // ResumeLayout(false) skips an immediate layout pass, because the explicit Layout call
            // below positions everything.
            form.ResumeLayout(false);
            skin.Layout();

            // Registered only after setup, so RefreshAll never sees a skin without a Header.
            open.Add(new WeakReference(skin));
            return skin;
        }

        /// <summary>Adds a control (e.g. the finished CameraControl) beneath the card.</summary>
        public void AddBelow(Control c, int height)
        {
            // Only the height is recorded; Layout sets the control's width and position along with
            // the card's.
            below.Add(c);
            belowHeights.Add(height);
            Form.Controls.Add(c);
            c.BringToFront();
            Layout();
        }

        /// <summary>Recomputes centered card/control positions after resize.</summary>
        public void Layout()
        {
            if (Form == null || Header == null) return;
            int w = Form.ClientSize.Width;
            int h = Form.ClientSize.Height;
            // The scale is the smaller of w/1440 and h/900, clamped to 0.7–1.4. At 1920x1080 it is
            // 1.2, giving a 235-pixel header; at 1024x768 it is about 0.711, giving 139.
            float scale = Math.Max(0.7f, Math.Min(1.4f, Math.Min(w / 1440f, h / 900f)));
            int headerH = (int)(196 * scale);
            // The height is set only when it changes, so repeated Resize-driven calls do not
            // resize the docked header again.
            if (Header.Height != headerH) Header.Height = headerH;

            int gap = 18;
            int belowHeight = 0;
            // Each below control adds one gap plus its own height.
            for (int i = 0; i < below.Count; i++) belowHeight += gap + belowHeights[i];
            int totalHeight = cardSize.Height + belowHeight;
            int freeTop = headerH;
            int freeSpace = h - freeTop;
            // The card sits one third of the leftover height below the header, but never less than
            // 16 pixels. Example: h=1080, header 235, card 636 leaves 209 free, so cardY = 235 +
            // 69 = 304.
            int cardY = freeTop + Math.Max(16, (freeSpace - totalHeight) / 3);
            // The card is centered horizontally but kept at least 16 pixels from the left edge.
            int cardX = Math.Max(16, (w - cardSize.Width) / 2);
            Card.Location = new Point(cardX, cardY);

            int y = cardY + cardSize.Height + gap;
            // Below controls are at least as wide as the card, and otherwise up to 900 pixels or
            // the window width minus 64. With w=1920 and a 926-wide card, belowW is 926.
            int belowW = Math.Max(cardSize.Width, Math.Min(900, w - 64));
            int belowX = Math.Max(16, (w - belowW) / 2);
            for (int i = 0; i < below.Count; i++)
            {
                below[i].Bounds = new Rectangle(belowX, y, belowW, belowHeights[i]);
                y += belowHeights[i] + gap;
            }
            // The header's drawing depends on the form's size, so it must repaint even when its
            // height has not changed.
            Header.Invalidate();
        }
    }

    /// <summary>Skia header: wordmark, language picker, N-step tracker with the active step lit.</summary>
    public class WizardHeader : SkiaPanel
    {
        private readonly Form form;
        private readonly int step;
        /// <summary>
        /// Filled during paint in header pixel coordinates and read by the hit-tests, so clicks
        /// match the most recently painted layout.
        /// </summary>
        private readonly SKRect[] langRects = new SKRect[5];
        /// <summary>
        /// The array index doubles as the language value: onClick casts it to
        /// swLocalization.Language, and paint compares it with mLanguage, so the order must match
        /// that enum.
        /// </summary>
        private static readonly string[] langCodes = new string[] { "EN", "FR", "DE", "ES", "IT" };

        public WizardHeader(Form form, int step)
        {
            this.form = form;
            this.step = step;
            BackColor = SpyTheme.WBg;
            PaintSurface += paint;
            MouseClick += onClick;
            MouseMove += delegate(object s, MouseEventArgs e)
            {
                Cursor = hitLanguage(e.Location) >= 0 ? Cursors.Hand : Cursors.Default;
            };
        }

        private int hitLanguage(Point p)
        {
            for (int i = 0; i < langRects.Length; i++)
                if (langRects[i].Contains(p.X, p.Y)) return i;
            return -1;
        }

        private void onClick(object sender, MouseEventArgs e)
        {
            int hit = hitLanguage(e.Location);
            // The click does nothing outside the language cells or when no localization object
            // exists.
            if (hit < 0 || Form1.localized == null) return;
            Form1.localized.setLanguage((swLocalization.Language)hit);
            Invalidate();
            // Repaints every registered wizard header, so the tracker labels update in each open
            // step.
            WizardSkin.RefreshAll();
        }

        /// <summary>Localized step names, upper case.</summary>
        public static string[] StepNames()
        {
            // This index selects the entry in each localized array below.
            int lang = Form1.localized != null ? (int)Form1.localized.mLanguage : 0;
            swLocalization loc = Form1.localized;
            if (loc == null)
                return new string[] { "CASE INFO", "QUESTIONS", "EXAM PREP", "CONNECT SUBJECT", "CONNECT USB", "EXAM" };
            return new string[]
            {
                loc.Case_Info_Array[lang].ToUpper(),
                loc.Questions_Array[lang].ToUpper(),
                loc.Exam_PrepTxt_Array[lang].ToUpper(),
                loc.ConnectHumanTxt_Array[lang].ToUpper(),
                loc.Connect_USBTxt_Array[lang].ToUpper(),
                UiText.T("EXAM")
            };
        }

        private void paint(object sender, SkiaPaintEventArgs e)
        {
            SKCanvas c = e.Canvas;
            float w = e.Width;
            // Match the wizard form scale (Layout() uses the same formula).
            float biggerScale = Math.Max(0.7f, Math.Min(1.4f,
                Math.Min(form.ClientSize.Width / 1440f, form.ClientSize.Height / 900f)));
            c.Clear(SpyTheme.Bg);
            float headerH = 60 * biggerScale;
            using (SKPaint fill = SpyTheme.MakeFill(SpyTheme.Header))
                c.DrawRect(new SKRect(0, 0, w, headerH), fill);
            using (SKPaint stroke = SpyTheme.MakeStroke(SpyTheme.Border, 1))
                c.DrawLine(0, headerH - 0.5f, w, headerH - 0.5f, stroke);

            SpyTheme.DrawLogo(c, 24 * biggerScale, headerH / 2 - 13 * biggerScale, 26 * biggerScale);
            using (SKPaint title = SpyTheme.MakeText(SpyTheme.SansBold, 17 * biggerScale, SpyTheme.TextBright))
                c.DrawText("USB POLYGRAPH", 62 * biggerScale, headerH / 2 - 2 * biggerScale, title);
            using (SKPaint sub = SpyTheme.MakeText(SpyTheme.Mono, 10.5f * biggerScale, SpyTheme.TextMuted))
                c.DrawText("BRAMEVEX®  //  " + UiText.T("APP_SUB"), 62 * biggerScale, headerH / 2 + 14 * biggerScale, sub);

            // Language picker (labelled cells, active = cyan border).
            int curLang = Form1.localized != null ? (int)Form1.localized.mLanguage : 0;
            // Cells are laid out right to left from 24*scale off the right edge. Each is 44*scale
            // wide with a 6*scale gap, so IT ends up rightmost and EN leftmost.
            float lx = w - 24 * biggerScale;
            using (SKPaint lf = SpyTheme.MakeText(SpyTheme.MonoBold, 12 * biggerScale, SpyTheme.TextDim))
                for (int li = langCodes.Length - 1; li >= 0; li--)
                {
                    float cellW = 44 * biggerScale;
                    SKRect rect = new SKRect(lx - cellW, headerH / 2 - 15 * biggerScale, lx, headerH / 2 + 15 * biggerScale);
                    langRects[li] = rect;
                    bool cur = li == curLang;
                    SpyTheme.DrawPanel(c, rect,
                        cur ? new SKColor(0x07, 0x24, 0x33) : SpyTheme.Header,
                        cur ? SpyTheme.Cyan : new SKColor(0x1B, 0x3A, 0x56), 4 * biggerScale);
                    lf.Color = cur ? SpyTheme.TextBright : SpyTheme.TextDim;
                    SpyTheme.DrawText(c, langCodes[li], rect.MidX, rect.MidY + 4.5f * biggerScale, lf, 1);
                    lx -= cellW + 6 * biggerScale;
                }

            // Tracker, with the label font shrunk until the steps fit.
            string[] names = StepNames();
            float left = 60 * biggerScale;
            float right = w - 60 * biggerScale;
            float lineY = headerH + 36 * biggerScale;
            float[] nodeW = new float[names.Length];
            float fixedW = 0;
            using (SKPaint tf = SpyTheme.MakeText(SpyTheme.Mono, 12 * biggerScale, SpyTheme.Text))
            {
                // Each pass measures every node (28*scale circle, 10*scale gap, label) and stops
                // once the nodes plus 30*scale per gap fit between left and right. Otherwise it
                // shrinks the font by 1*scale and tries again.
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    fixedW = 0;
                    for (int i = 0; i < names.Length; i++)
                    {
                        nodeW[i] = 28 * biggerScale + 10 * biggerScale + tf.MeasureText(names[i]); // circle + gap + label
                        fixedW += nodeW[i];
                    }
                    // Because 9*scale still passes the size test, the smallest font actually
                    // reached is 8*scale (12, 11, 10, 9, 8).
                    if (fixedW + (names.Length - 1) * 30 * biggerScale <= right - left || tf.TextSize < 9 * biggerScale) break;
                    tf.TextSize = tf.TextSize - 1 * biggerScale;
                }
                // Spreads the width left over among the five gaps, minus 14*scale, because each
                // connector has 7*scale of clearance on both sides. Example: 1000 wide with fixedW
                // 700 gives 60 - 14 = 46. The gap is never below 12*scale.
                float gap = Math.Max(12 * biggerScale, ((right - left - fixedW) / (names.Length - 1)) - 14 * biggerScale);
                float x = left;
                for (int i = 0; i < names.Length; i++)
                {
                    bool done = i < step;
                    bool cur = i == step;
                    SKColor col = done ? SpyTheme.Truth : (cur ? SpyTheme.Cyan : SpyTheme.Pending);
                    float cx = x + 14 * biggerScale;
                    // The glow is drawn only for the current node, with Effects deciding whether
                    // it pulses.
                    if (cur) SpyTheme.DrawGlowDot(c, cx, lineY, 9 * biggerScale, SpyTheme.WithAlpha(col, 60), Effects());
                    using (SKPaint ring = SpyTheme.MakeStroke(col, 2 * biggerScale))
                        c.DrawCircle(cx, lineY, 13 * biggerScale, ring);
                    // The filled face covers the glow and the inner half of the outer ring. The
                    // ring is then redrawn at radius 12 so the outline shows on top of the face.
                    using (SKPaint face = SpyTheme.MakeFill(SpyTheme.Bg))
                        c.DrawCircle(cx, lineY, 12 * biggerScale, face);
                    using (SKPaint ring = SpyTheme.MakeStroke(col, 2 * biggerScale))
                        c.DrawCircle(cx, lineY, 12 * biggerScale, ring);
                    using (SKPaint num = SpyTheme.MakeText(SpyTheme.MonoBold, 12 * biggerScale, col))
                    {
                        // Completed steps show a tick; the others show their one-based number.
                        if (done)
                        {
                            using (SKPaint sp = SpyTheme.MakeStroke(col, 2 * biggerScale))
                            using (SKPath tick = new SKPath())
                            {
                                tick.MoveTo(cx - 5 * biggerScale, lineY);
                                tick.LineTo(cx - 1.5f * biggerScale, lineY + 4 * biggerScale);
                                tick.LineTo(cx + 5.5f * biggerScale, lineY - 4 * biggerScale);
                                c.DrawPath(tick, sp);
                            }
                        }
                        else
                            SpyTheme.DrawText(c, (i + 1).ToString(), cx, lineY + 4.5f * biggerScale, num, 1);
                    }
                    tf.Color = (done || cur) ? SpyTheme.TextBright : SpyTheme.TextMuted;
                    // Starts 38*scale from x, the circle plus gap counted in nodeW, so labels line
                    // up with the measured widths.
                    c.DrawText(names[i], x + 38 * biggerScale, lineY + 4.5f * biggerScale, tf);
                    x += nodeW[i];
                    if (i < names.Length - 1)
                    {
                        // The connector after node i is drawn in the completed color once step has
                        // passed that node.
                        using (SKPaint cp = SpyTheme.MakeStroke(i < step ? SpyTheme.Truth : new SKColor(0x1B, 0x3A, 0x56), 2 * biggerScale))
                            c.DrawLine(x + 7 * biggerScale, lineY, x + 7 * biggerScale + gap, lineY, cp);
                        x += gap + 14 * biggerScale;
                    }
                }
            }

            // Step meta line + title. Title is ellipsized to fit so nothing overruns
            // the window's right edge at any resolution or language.
            using (SKPaint meta = SpyTheme.MakeText(SpyTheme.MonoBold, 12 * biggerScale, SpyTheme.Cyan))
                c.DrawText(UiText.T("STEP") + " " + (step + 1) + " " + UiText.T("OF") + " " + WizardSkin.StepCount, left, lineY + 46 * biggerScale, meta);
            using (SKPaint title = SpyTheme.MakeText(SpyTheme.SansBold, 34 * biggerScale, SpyTheme.TextBright))
                c.DrawText(SpyTheme.Ellipsize(form.Text ?? "", title, right - left), left, lineY + 86 * biggerScale, title);

        }

        private bool Effects()
        {
            // Skip ring pulses once we're running behind the vsync target.
            return AverageFrameMs < 30;
        }
    }
}
