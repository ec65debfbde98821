/*
 * Hosts a single window that pulls face samples from an analyzer on a 33 ms timer, scores them and
 * paints the camera frame with landmark dots, a deception meter, a blink readout and tell counts.
 * ShowWindow and CloseWindow keep one instance through the static open field. StartAnalyzer
 * prefers the ONNX camera backend and falls back to SimulatedFaceAnalyzer when the model file is
 * absent, Start fails or the camera fails mid-run. OnTick does all the data work (blink window,
 * eye-block latch, per-tell rate limiting, scorer, session log, follow-face easing). OnViewPaint
 * only reads the state OnTick leaves, including the pan and zoom it shares with the mouse
 * handlers.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Windows.Forms;

namespace USBPolygraph2.UI
{
    // "Face Detector" - a live face-based deception visualization that runs alongside the
    // polygraph in its own window. The signal here is COMPUTED vision (facial deviation
    // from a baseline), not a real lie-detector - labeled accordingly.
    public class FaceVisionForm : Form
    {
        /// <summary>
        /// The live instance; ShowWindow reuses it while it is not disposed, and Shutdown and
        /// CloseWindow set it to null so the next ShowWindow builds a fresh window.
        /// </summary>
        private static FaceVisionForm open;

        // Shared dot-markup appearance for the face picture. The Setup controls on this window
        // (Size / Round / Density / Copy) adjust these and repaint live. Changes are session-local, not saved.
        public static float DotSize = 4f;        // px, drawn dot width/height
        public static bool  DotRound = false;    // true = round dots, false = square
        /// <summary>
        /// DrawLandmarks reads this through Math.Max(1, DotStride), so zero or negative values
        /// still draw every landmark; the Setup trackbar keeps it within 1 to 8.
        /// </summary>
        public static int   DotStride = 1;       // draw every Nth landmark (1 = all, 2 = every other)

        private static readonly Color CBg = Color.FromArgb(16, 24, 36);
        private static readonly Color CCyan = Color.FromArgb(120, 220, 235);
        private static readonly Color CGreen = Color.FromArgb(80, 200, 120);
        private static readonly Color CRed = Color.FromArgb(232, 80, 80);
        private static readonly Color CAmber = Color.FromArgb(235, 190, 90);
        private static readonly Color CDim = Color.FromArgb(120, 140, 160);

        /// <summary>
        /// An empty string is treated like null wherever this is tested, and StartAnalyzer applies
        /// the path only when the file exists; otherwise the camera is opened.
        /// </summary>
        private readonly string videoPath;         // null = live camera; else = play this video as the camera
        private readonly Panel view;
        private readonly Label status;
        /// <summary>
        /// Millisecond time base for every stamp in this window (blink window, tell rate limits,
        /// landmark hold, eye-block timer); started once in the constructor and not reset by
        /// Recalibrate.
        /// </summary>
        private readonly Stopwatch clock = new Stopwatch();
        private readonly System.Windows.Forms.Timer timer;
        /// <summary>
        /// Holds the baseline, tuning and running score; Recalibrate swaps in a new baseline and
        /// zeroes the score on this same object.
        /// </summary>
        private readonly DeceptionScorer scorer = new DeceptionScorer();

        /// <summary>
        /// The backend OnTick pulls samples from; it is set to the same object as onnx or
        /// simulated, so disposing it in Shutdown disposes that backend.
        /// </summary>
        private IFaceAnalyzer analyzer;
        private SimulatedFaceAnalyzer simulated;
        /// <summary>
        /// Non-null only while the camera backend is running; OnTick uses it for view sync, frames
        /// and failure checks, and the diagnostics dump for its report.
        /// </summary>
        private FaceAnalyzerOnnx onnx;
        private volatile bool starting = true;                // show "Loading Face Detector" until first frame
        /// <summary>
        /// Most recent non-null sample; it is kept across ticks where Next returns null and is read
        /// by paint, follow mode and diagnostics.
        /// </summary>
        private FaceSample latest;
        private System.Windows.Forms.ComboBox camBox;
        private System.Windows.Forms.Panel camRow;
        /// <summary>
        /// Loaded from the FaceCameraIndex setting and clamped to 0..3; stays 0 when the stored
        /// value does not parse.
        /// </summary>
        private int cameraIndex;                              // which webcam (0-3) - default 0; persisted
        /// <summary>
        /// Owned by this form: SetFrame swaps in a fresh copy and disposes the previous one, and
        /// Shutdown disposes the last.
        /// </summary>
        private Bitmap frame;                                 // latest camera frame (never square-cropped)
        /// <summary>
        /// Tells from the last 2.5 s in arrival order, pruned after each sample and listed newest
        /// first by DrawLiveTells.
        /// </summary>
        private readonly System.Collections.Generic.List<FaceTell> recent = new System.Collections.Generic.List<FaceTell>();

        // "Follow face" auto-zoom: virtual pan/zoom over the whole frame (NO aspect crop).
        // In follow mode we derive zoom from the face size and center on the face.
        private bool followFace;
        private System.Windows.Forms.Button followBtn;
        private System.Windows.Forms.Button snapBtn;        // admin Snapshot - capture current view into report
        /// <summary>
        /// Incremented only on ticks where a face was found, so every fifth such tick attaches an
        /// image to the session log.
        /// </summary>
        private int snapTick;                               // throttle for the automatic face image capture
        private System.Windows.Forms.Button diagBtn;   // admin "Blink Data" - copy+save blink/face diagnostics
        private System.Windows.Forms.Panel dotsRow;        // Setup markup row (Size / Round / Density / Copy)
        private System.Windows.Forms.Button copyBtn;
        private System.Windows.Forms.TrackBar dotSizeBar;  // dot size, 0.5-8 px (Value = px*2)
        private System.Windows.Forms.TrackBar dotStrideBar;// density: 1 = all points, 2 = every other
        private System.Windows.Forms.CheckBox dotRoundChk;
        /// <summary>
        /// Zoom divides the visible fraction of the frame: at 1 the whole frame shows, at 6 one
        /// sixth of its width and height.
        /// </summary>
        private const float ZoomMin = 1f, ZoomMax = 6f;
        private bool dragging;
        private Point dragStartPx;
        /// <summary>
        /// Pan centre and mouse position captured on left-button down; each move is computed from
        /// these starting values, so small per-event steps do not accumulate rounding drift.
        /// </summary>
        private float dragStartCx, dragStartCy;
        /// <summary>
        /// Screen rectangle the frame was fitted into on the last paint; wheel and drag convert
        /// pixels to frame fractions through it and do nothing while it is empty, which it is until
        /// a frame has been drawn.
        /// </summary>
        private Rectangle lastImg = Rectangle.Empty;

        // Last good landmarks, held briefly when a frame misses.
        private float[] holdLm;
        /// <summary>
        /// Clock time at which holdLm was stored; paint keeps drawing holdLm for 600 ms past it
        /// when the current sample has no landmarks.
        /// </summary>
        private long holdLmMs;

        // Blink HUD: cumulative total + recent-10s rate, from the same Blink edge
        // used for scoring.
        private int blinkTotal;
        /// <summary>
        /// Timestamps of blinks in the last 10 s; its count divided by 10 gives blinks per second,
        /// e.g. 3 entries give 0.3/s, shown as 18 / min.
        /// </summary>
        private readonly System.Collections.Generic.Queue<long> blinkWin = new System.Collections.Generic.Queue<long>();

        // Per-tell occurrence counts + rate-limit last-fire stamps, indexed by (int)FaceTellId.
        private readonly int[] tellCount = new int[Enum.GetValues(typeof(FaceTellId)).Length];
        /// <summary>
        /// Both arrays are sized to the number of FaceTellId values; OnTick and DrawTellCounts
        /// index them by the enum's integer value and skip any value outside that range.
        /// </summary>
        private readonly long[] tellLastMs = new long[Enum.GetValues(typeof(FaceTellId)).Length];

        // Eye-block detection: continuous eyes-closed duration. Fires when closure lasts
        // scorer.Tuning.EyeBlockMs. Latched so a single long closure fires only once.
        private long eyeClosedSinceMs = -1;
        /// <summary>
        /// A value of -1 in eyeClosedSinceMs means the eyes are not currently closed; the latch
        /// stays set until an open-eye sample clears both fields.
        /// </summary>
        private bool eyeBlockLatched;

        /// <summary>
        /// Live-camera overload; passes a null video path.
        /// </summary>
        public static void ShowWindow(IWin32Window owner) { ShowWindow(owner, null); }
        /// <summary>
        /// Closes the tracked window, then sweeps every open FaceVisionForm so none keeps the
        /// camera running when open is already stale; exceptions are swallowed so the caller is
        /// never interrupted.
        /// </summary>
        public static void CloseWindow()
        {
            try { if (open != null && !open.IsDisposed) open.Close(); } catch { }
            open = null;
            // Belt-and-braces: close any orphan detectors so Logout always stops the camera
            // even if the local ref is stale.
            try
            {
                // Walks backwards because closing a form removes it from OpenForms, which would
                // shift the later indices.
                for (int i = System.Windows.Forms.Application.OpenForms.Count - 1; i >= 0; i--)
                {
                    FaceVisionForm f = System.Windows.Forms.Application.OpenForms[i] as FaceVisionForm;
                    if (f != null && !f.IsDisposed) f.Close();
                }
            }
            catch { }
        }

        /// <summary>
        /// Quick check for a webcam, via WMI (camera class or USB video devices).
        /// On any WMI failure we assume a camera is present (the worst case is
        /// just the detector falling back to its simulated demo mode).
        /// </summary>
        public static bool WebcamLikelyPresent()
        {
            try
            {
                // Counts PnP devices served by the usbvideo driver or in the Camera class, and any
                // hit returns true; because exceptions also return true, a false result means the
                // query ran and found nothing.
                using (System.Management.ManagementObjectSearcher s = new System.Management.ManagementObjectSearcher(
                    "SELECT Name FROM Win32_PnPEntity WHERE Service = 'usbvideo' OR PNPClass = 'Camera'"))
                using (System.Management.ManagementObjectCollection c = s.Get())
                    return c.Count > 0;
            }
            catch { return true; }   // can't tell -> assume present
        }
        /// <summary>
        /// Open the detector window.
        /// If it is already open, just bring it forward instead of opening a second camera.
        /// The detector is computed vision, labeled accordingly - NOT a real lie detector.
        /// </summary>
        public static void ShowWindow(System.Windows.Forms.IWin32Window owner, string videoPath)
        {
            // A second call while the window exists only raises it, so a second analyzer never
            // opens the camera alongside the first.
            if (open != null && !open.IsDisposed) { open.BringToFront(); return; }
            open = new FaceVisionForm(videoPath);
            open.Show();
        }

        /// <summary>
        /// Builds the layout, reads the saved camera index, starts the analyzer and only then the
        /// 33 ms timer. The index has to be read before StartAnalyzer so the backend opens the
        /// chosen device.
        /// </summary>
        private FaceVisionForm(string videoPath)
        {
            this.videoPath = videoPath;
            Text = "USB Polygraph - Face Detector";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimumSize = new Size(360, 420);
            Size = new Size(520, 620);
            BackColor = CBg;

            try
            {
                // Icon comes from an embedded resource; a missing resource or a load error leaves
                // the default icon.
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("usbpoly.ico"))
                    if (s != null) this.Icon = new System.Drawing.Icon(s);
            }
            catch { }

            // The Fill view is added first, so it takes whatever space the docked rows around it
            // leave.
            view = new DoubleBufferedPanel { Dock = DockStyle.Fill, BackColor = CBg };
            view.Paint += OnViewPaint;
            // Any mouse button press sets the simulated analyzer's Stress to 0.9, and OnTick eases
            // it back toward 0.15; with the camera backend simulated is null and this does
            // nothing.
            view.MouseDown += delegate { if (simulated != null) simulated.Stress = 0.9f; };
            view.MouseEnter += delegate { view.Focus(); };   // take focus while hovering so the wheel zooms
            view.MouseWheel += OnViewWheel;        // scroll = zoom
            view.MouseDown += OnViewMouseDown;     // left-drag = pan
            view.MouseMove += OnViewMouseMove;
            view.MouseUp += OnViewMouseUp;
            Controls.Add(view);

            var bottom = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 36,
                BackColor = Color.FromArgb(22, 32, 46)
            };
            status = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = CDim,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0),
                Text = "starting..."
            };
            var recal = MakeButton("Recalibrate");
            recal.Dock = DockStyle.Right;
            // Recalibrate starts a new FaceBaseline and zeroes the score, blink counters,
            // eye-block state, tell counts and live tell list, so the HUD totals restart together
            // with the baseline; the clock, pan/zoom and analyzer keep running.
            recal.Click += delegate
            {
                scorer.Baseline = new FaceBaseline();
                scorer.Score = 0f;
                blinkTotal = 0; blinkWin.Clear();
                eyeClosedSinceMs = -1; eyeBlockLatched = false;
                Array.Clear(tellCount, 0, tellCount.Length);
                Array.Clear(tellLastMs, 0, tellLastMs.Length);
                recent.Clear();
            };
            var reset = MakeButton("Reset View");
            reset.Width = 92;
            reset.Dock = DockStyle.Right;
            // Returns to the whole frame (zoom 1, centred) and leaves follow mode.
            reset.Click += delegate { zoom = 1f; panCx = panCy = 0.5f; followFace = false; UpdateFollowBtn(); view.Invalidate(); };
            followBtn = MakeButton("Follow Face");
            followBtn.Width = 92;
            followBtn.Dock = DockStyle.Right;
            // Toggles follow mode; OnTick does the easing on the following ticks.
            followBtn.Click += delegate { followFace = !followFace; UpdateFollowBtn(); view.Invalidate(); };

            // Admin-only: copy + save blink/face diagnostics
            diagBtn = MakeButton("Blink Data");
            diagBtn.Width = 110;
            diagBtn.Dock = DockStyle.Left;
            diagBtn.BackColor = Color.FromArgb(60, 40, 70);
            diagBtn.Click += delegate { DumpBlinkDiagnostics(); };
            diagBtn.Visible = Form1.AdminUnlocked;

            // Save the current (zoomed/landmark) view as the face image for the report.
            snapBtn = MakeButton("Snapshot");
            snapBtn.Width = 100;
            snapBtn.Dock = DockStyle.Right;
            // Saves the current panel image as the report's manual snapshot.
            snapBtn.Click += delegate { CaptureReportSnapshot(); };

            bottom.Controls.Add(recal);
            bottom.Controls.Add(reset);
            bottom.Controls.Add(followBtn);
            bottom.Controls.Add(snapBtn);
            bottom.Controls.Add(status);
            UpdateFollowBtn();
            Controls.Add(bottom);

            // --- Setup markup: dot size / shape / density controls, docked ABOVE the status bar.
            dotsRow = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Color.FromArgb(20, 28, 40) };

            var sizeLbl = new Label { Text = "size", ForeColor = CDim, AutoSize = true, Dock = DockStyle.Left, Padding = new Padding(10, 12, 4, 0) };
            dotSizeBar = new TrackBar { Minimum = 1, Maximum = 16, Width = 120, Dock = DockStyle.Left,
                TickStyle = TickStyle.None, AutoSize = false };
            // Trackbar steps are half pixels: DotSize 4 maps to 8, and the range 1..16 covers 0.5
            // to 8 px. The clamp keeps an out-of-range static value from throwing when assigned to
            // Value.
            dotSizeBar.Value = Math.Max(1, Math.Min(16, (int)Math.Round(DotSize * 2f)));
            // Changes write straight to the static fields, so a window opened later in this
            // session starts with them.
            dotSizeBar.Scroll += delegate { DotSize = dotSizeBar.Value / 2f; view.Invalidate(); };

            dotRoundChk = new CheckBox { Text = "Round", ForeColor = CDim, AutoSize = true, Checked = DotRound,
                Dock = DockStyle.Left, Padding = new Padding(8, 11, 4, 0) };
            dotRoundChk.CheckedChanged += delegate { DotRound = dotRoundChk.Checked; view.Invalidate(); };

            var strideLbl = new Label { Text = "density", ForeColor = CDim, AutoSize = true, Dock = DockStyle.Left,
                Padding = new Padding(10, 12, 4, 0) };
            dotStrideBar = new TrackBar { Minimum = 1, Maximum = 8, Width = 100, Dock = DockStyle.Left,
                TickStyle = TickStyle.None, AutoSize = false };
            // Clamped for the same reason as the size bar, since TrackBar.Value rejects values
            // outside Minimum..Maximum.
            dotStrideBar.Value = Math.Max(1, Math.Min(8, DotStride));
            dotStrideBar.Scroll += delegate { DotStride = dotStrideBar.Value; view.Invalidate(); };

            copyBtn = MakeButton("Copy");
            copyBtn.Width = 72;
            copyBtn.Dock = DockStyle.Left;
            copyBtn.Visible = Form1.AdminUnlocked;
            copyBtn.Click += delegate
            {
                // Formats the current settings as C# assignments with invariant culture, e.g.
                // "DotSize = 4.0f;  DotRound = false;  DotStride = 1;", so the decimal point is
                // never a comma.
                string s = "DotSize = " + DotSize.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                         + "f;  DotRound = " + (DotRound ? "true" : "false")
                         + ";  DotStride = " + DotStride.ToString() + ";";
                // A clipboard failure is swallowed and leaves the button text unchanged.
                try { Clipboard.SetText(s); copyBtn.Text = "Copied!"; } catch { }
            };

            dotsRow.Controls.Add(copyBtn);
            dotsRow.Controls.Add(dotStrideBar);
            dotsRow.Controls.Add(strideLbl);
            dotsRow.Controls.Add(dotRoundChk);
            dotsRow.Controls.Add(dotSizeBar);
            dotsRow.Controls.Add(sizeLbl);
            dotsRow.Controls.Add(diagBtn);           // Blink Data grouped WITH the dot-marking controls
            Controls.Add(dotsRow);

            // Camera-switch row (live-camera mode only) - top-docked.
            try { int ci; if (int.TryParse(Pelrerio.Libs.swSettings.Get("FaceCameraIndex", "0"), out ci))
                    this.cameraIndex = Math.Max(0, Math.Min(3, ci)); } catch { }
            // The camera index was loaded just above, before this row is built, so the combo box
            // opens on the saved device.
            camRow = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = Color.FromArgb(22, 32, 46) };
            var camLbl = new Label { Text = "Camera:", ForeColor = CCyan, AutoSize = true, Location = new Point(12, 10), BackColor = Color.Transparent };
            camBox = new ComboBox { Width = 170, Location = new Point(72, 6), DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(30, 42, 58), ForeColor = CCyan };
            camBox.Items.AddRange(new object[] { "Camera 0 (default)", "Camera 1", "Camera 2", "Camera 3" });
            // SelectedIndex is set before the SelectedIndexChanged handler is attached, so
            // building the row does not restart the analyzer.
            camBox.SelectedIndex = Math.Max(0, Math.Min(3, cameraIndex));
            camBox.SelectedIndexChanged += delegate { SelectCamera(camBox.SelectedIndex); };
            var camHint = new Label { Text = "live preview below — pick the subject's camera", ForeColor = CDim,
                AutoSize = true, Location = new Point(252, 11), BackColor = Color.Transparent };
            camRow.Controls.Add(camLbl); camRow.Controls.Add(camBox); camRow.Controls.Add(camHint);
            camRow.Visible = string.IsNullOrEmpty(videoPath);     // file-playback video mode has no camera choice
            Controls.Add(camRow);

            // Start the camera and show a non-blank loading spinner until the first frame,
            // instead of a blank pane while the video device initializes.
            status.Text = "Loading face detector…";
            // Runs synchronously in the constructor; with the camera backend starting stays true,
            // and the spinner shows until OnTick receives the first JPEG.
            StartAnalyzer();
            clock.Start();
            // A Windows Forms timer, so OnTick, painting and the mouse handlers all run on the UI
            // thread and share fields without locks.
            timer = new System.Windows.Forms.Timer { Interval = 33 };
            timer.Tick += OnTick;
            timer.Start();
            // Shutdown runs after the form has closed, whether through the title bar or
            // CloseWindow.
            FormClosed += delegate { Shutdown(); };
        }

        /// <summary>
        /// Shared flat style for the bar buttons; callers override width, dock and colour.
        /// </summary>
        private Button MakeButton(string text)
        {
            return new Button
            {
                Text = text,
                Width = 110,
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                BackColor = Color.FromArgb(28, 40, 56),
                FlatAppearance = { BorderColor = Color.FromArgb(70, 110, 130) }
            };
        }

        private void StartAnalyzer()
        {
            // Prefer the real ONNX camera analyzer when its model is present and the
            // camera opens; otherwise (missing file, load failure, no camera access)
            // fall back to the simulated analyzer so the visualization still works.
            try
            {
                // A missing model file skips straight to the simulated backend.
                var model = ModelPath();
                if (System.IO.File.Exists(model))
                {
                    // Built with the current cameraIndex, so SelectCamera must set the index
                    // before calling this.
                    var live = new FaceAnalyzerOnnx(model, cameraIndex, 192, null);
                    if (!string.IsNullOrEmpty(videoPath) && System.IO.File.Exists(videoPath)) live.VideoFilePath = videoPath;
                    // A backend whose Start fails is disposed here, so onnx and analyzer only ever
                    // receive one that started.
                    if (live.Start()) { onnx = live; analyzer = live; return; }
                    live.Dispose();
                }
            }
            catch { }
            // Reached on a missing model, a failed start or any exception.
            StartSimulated();
        }

        private void StartSimulated()
        {
            simulated = new SimulatedFaceAnalyzer();
            simulated.Start();
            analyzer = simulated;
            if (frame != null) { frame.Dispose(); frame = null; }   // no camera frame behind the demo
            starting = false;     // nothing to wait for; draw the demo immediately
        }

        // Switch which webcam (0-3) is being read - persisted in the settings and
        // applied by restarting the analyzer. Ignored in file-playback (video) mode.
        private void SelectCamera(int index)
        {
            // A negative index means no selection and is ignored.
            if (index < 0) return;
            if (!string.IsNullOrEmpty(videoPath)) return;
            cameraIndex = index;
            // Persisted before the restart; a settings failure does not block the switch.
            try { Pelrerio.Libs.swSettings.Set("FaceCameraIndex", index.ToString()); } catch { }
            RestartAnalyzer();
        }
        /// <summary>
        /// Tears down both backends before starting again, so the old camera is released before the
        /// new device opens; setting starting brings the spinner back until a new frame arrives or
        /// the simulated backend takes over.
        /// </summary>
        private void RestartAnalyzer()
        {
            starting = true;
            if (status != null) status.Text = "Switching camera…";
            try { if (onnx != null) onnx.Dispose(); } catch { }
            onnx = null;
            try { if (simulated != null) simulated.Dispose(); } catch { }
            simulated = null;
            analyzer = null;
            StartAnalyzer();
        }

        /// <summary>
        /// If the executable's directory can't be found, dir stays empty and Path.Combine returns
        /// the bare file name, which resolves against the working directory.
        /// </summary>
        private static string ModelPath()
        {
            // Deployed next to the exe; the file name can be overridden in the settings.
            string dir = "";
            try
            {
                dir = System.IO.Path.GetDirectoryName(
                    System.Reflection.Assembly.GetExecutingAssembly().Location) ?? "";
            }
            catch { }
            string name = "face_landmark.onnx";
            try { name = Pelrerio.Libs.swSettings.Get("FaceModelFile", name); } catch { }
            return System.IO.Path.Combine(dir, name);
        }

        /// <summary>
        /// Per-tick pipeline: fall back on camera failure, push the view to the analyzer, pull one
        /// sample, update blink, eye-block, tell and scorer state, refresh the displayed frame, log
        /// to the polygraph session, ease follow mode, update the status line and request a
        /// repaint. Ticks where Next returns null skip the sample work but still refresh the frame
        /// and status.
        /// </summary>
        private void OnTick(object sender, EventArgs e)
        {
            // With no backend the tick only repaints, which keeps the spinner animating.
            if (analyzer == null) { view.Invalidate(); return; }

            // Camera broke mid-run (driver error / unexpected device) -> stop the bad
            // backend and fall over to the simulated analyzer so the window stays live.
            if (onnx != null && onnx.CameraFailed && simulated == null)
            {
                // The simulated == null condition makes this switch happen once; the failed
                // backend is disposed after its replacement is in place.
                simulated = new SimulatedFaceAnalyzer();
                simulated.Start();
                analyzer = simulated;
                try { onnx.Dispose(); } catch { }
                onnx = null;
                if (frame != null) { frame.Dispose(); frame = null; }
                starting = false;
            }

            // Drive the analyzer from the RENDERED pan/zoom so detection runs on exactly
            // what the operator sees.
            long now = clock.ElapsedMilliseconds;
            // Pushed before Next so the sample is taken on the current pan and zoom.
            if (onnx != null) onnx.SetView(panCx, panCy, zoom);
            var s = analyzer.Next(now);
            if (s != null)
            {
                // Only full landmark sets (at least 1404 floats) refresh the held copy that paint
                // falls back to on missed frames.
                if (s.FaceFound && s.Landmarks != null && s.Landmarks.Length >= 1404)
                {
                    holdLm = s.Landmarks;
                    holdLmMs = now;
                }
                latest = s;
                // Blink is used as an edge: each true sample counts once toward the total and the
                // 10 s window.
                if (s.Blink)
                {
                    blinkTotal++;
                    blinkWin.Enqueue(now);
                }
                while (blinkWin.Count > 0 && now - blinkWin.Peek() > 10000) blinkWin.Dequeue();
                // Blinks per second over the window, e.g. 4 blinks in the last 10 s give 0.4.
                float blinkRate10s = blinkWin.Count / 10f;   // per-second, 10 s window

                // Eye-block detection: measure how long the eyes have stayed closed (EAR below
                // the closed threshold) and latch once it reaches scorer.Tuning.EyeBlockMs.
                bool eyeBlockThisTick = false;
                // EAR between 0 and 0.17 counts as closed; an EAR of zero, like a missing face,
                // counts as open and resets the timer. For example, if EyeBlockMs were 1500, eyes
                // closed from t=1000 fire once on the first tick at or after t=2500, then stay
                // latched until they open.
                if (s.FaceFound && s.Ear > 0f && s.Ear < 0.17f)
                {
                    // The first closed tick only stamps the start; the duration check runs from
                    // the next tick on.
                    if (eyeClosedSinceMs < 0) eyeClosedSinceMs = now;
                    else if (!eyeBlockLatched && (now - eyeClosedSinceMs) >= scorer.Tuning.EyeBlockMs)
                    {
                        eyeBlockThisTick = true;
                        eyeBlockLatched = true;
                    }
                }
                else
                {
                    // eyes open again -> re-arm
                    eyeClosedSinceMs = -1;
                    eyeBlockLatched = false;
                }

                // Tells, rate-limited per tell: list reset each frame, detect from this
                // frame's measurements only, then gate per-id to one count per 600 ms.
                if (s.Tells == null) s.Tells = new System.Collections.Generic.List<FaceTell>();
                else s.Tells.Clear();
                // Detect fills s.Tells from this sample, the current baseline, the 10 s blink rate
                // and the eye-block edge; the list is emptied first so a reused sample never
                // carries old tells.
                FaceTells.Detect(s, scorer.Baseline, scorer.Tuning, blinkRate10s, eyeBlockThisTick);
                const long minIntervalMs = 600;
                for (int k = 0; k < s.Tells.Count; k++)
                {
                    int idx = (int)s.Tells[k].Id;
                    // A tell counts only when more than 600 ms have passed since that id last
                    // counted, so a tell firing on every tick adds roughly one count per 20 ticks.
                    // Stamps start at 0, so nothing counts until the clock passes 600 ms. s.Tells
                    // itself is not filtered, and the scorer and the live list still see every
                    // detection.
                    if (idx >= 0 && idx < tellCount.Length && now - tellLastMs[idx] > minIntervalMs)
                    {
                        tellCount[idx]++;
                        tellLastMs[idx] = now;
                    }
                }

                // No tell this frame -> let the deception score bleed off toward truthful.
                bool aboveBaseline = s.Tells.Count == 0;
                // aboveBaseline is true when no tell fired in this sample. The scorer receives it
                // with the sample, and it also gates the baseline blink-rate update below, which
                // moves 2% of the gap per clean sample, e.g. a baseline of 0.20/s against a
                // current 0.50/s becomes 0.206/s.
                scorer.Push(s, aboveBaseline);
                // Slowly track the person's OWN blink rate (only on a clean frame) so
                // "higher than baseline" is judged against them - not a population norm.
                if (aboveBaseline)
                    scorer.Baseline.BlinkRate += (blinkRate10s - scorer.Baseline.BlinkRate) * 0.02f;
                // The live list keeps every detected tell for 2.5 s; it is pruned back to front so
                // removals don't skip entries.
                if (s.Tells.Count > 0) recent.AddRange(s.Tells);
                for (int i = recent.Count - 1; i >= 0; i--)
                    if (now - recent[i].TimeMs > 2500) recent.RemoveAt(i);
            }

            if (onnx != null)
            {
                // Display the camera JPEG unmodified - exactly as captured.
                var jpeg = onnx.CurrentFrameJpeg();
                // starting clears only when a JPEG actually arrives, so the spinner stays up while
                // the camera warms.
                if (jpeg != null) { SetFrame(jpeg); starting = false; }
            }
            // Eases the demo's stress 4% of the way toward 0.15 each tick, e.g. 0.9 becomes 0.87,
            // so a click's spike fades over a few seconds.
            if (simulated != null)
                simulated.Stress += (0.15f - simulated.Stress) * 0.04f;

            // While the polygraph is running and has samples, log this frame's face data
            // (plus every 5th face view as an image) into the same session.
            try
            {
                // Logging needs a polygraph with at least one sample, its form still open and a
                // sample this tick; iCount, the polygraph's sample count, is passed so the face
                // data lines up with that sample. Failures are swallowed so logging never stops
                // the tick.
                swPolyGraph pg = Form1.myPolygraph;
                int iCount = (pg != null && pg.data != null) ? pg.data.Count : -1;
                if (iCount > 0 && !Form1.bPolygraphFormClosed && s != null)
                {
                    byte[] faceJpeg = null;
                    // The && short-circuit means snapTick advances only when a face is found, so
                    // one in five face ticks carries a JPEG of the whole panel.
                    if (s.FaceFound && (++snapTick % 5) == 0) faceJpeg = RenderViewJpeg();
                    float bs = (s.LipPress + s.BrowLower + s.NoseWrinkle) / 3f;   // mean micro-expression
                    FaceSessionLog.Record(iCount, scorer.Score, s.Blink, s.Tells, faceJpeg,
                        s.GazeAway, bs, s.EyeWiden, s.BrowRaise, s.FaceFound,
                        (s.Landmarks != null ? s.Landmarks.Length : 0));
                }
            }
            catch { }

            // "Follow face": ease the pan toward the center of the landmark bounding box and
            // the zoom toward a level derived from the face size. Mouse drag / wheel turn it off.
            if (followFace && latest != null && latest.FaceFound && latest.Landmarks != null && latest.Landmarks.Length >= 1404)
            {
                // The bounding box uses only the first two of each three-float entry, with min
                // starting at 1 and max at 0, so it expects coordinates normalized to 0..1.
                float[] lm = latest.Landmarks;
                int n = lm.Length / 3;
                float minX = 1, minY = 1, maxX = 0, maxY = 0;
                for (int i = 0; i < n; i++)
                {
                    float x = lm[i * 3], y = lm[i * 3 + 1];
                    if (x < minX) minX = x; if (x > maxX) maxX = x;
                    if (y < minY) minY = y; if (y > maxY) maxY = y;
                }
                float spanCx = (minX + maxX) / 2f, spanCy = (minY + maxY) / 2f;
                // Face size is the larger side of the box, floored at 0.05. A face spanning 0.2 of
                // the frame targets 0.6/0.2 = 3x; a 0.05 face would target 12x and is clamped to
                // 6x.
                float faceSize = Math.Max(0.05f, Math.Max(maxX - minX, maxY - minY));
                const float viewFraction = 0.6f;   // portion of the view the face should fill
                float fz = Math.Max(ZoomMin, Math.Min(ZoomMax, viewFraction / faceSize));
                // Zoom closes 12% and pan 15% of the remaining gap per tick, so at about 30 ticks
                // a second the view settles in roughly a second; ClampPan then keeps the window
                // inside the frame.
                zoom += (fz - zoom) * 0.12f;                                  // ease toward target
                panCx += (spanCx - panCx) * 0.15f;
                panCy += (spanCy - panCy) * 0.15f;
                ClampPan();
            }

            // Shows the zoom once it exceeds 1.01x and otherwise a wheel hint; the click hint is
            // added only for the simulated backend, where a click raises stress.
            string gate = zoom > 1.01f ? "   |   " + zoom.ToString("0.0") + "x  -  wheel zoom, drag pan" : "   |   wheel to zoom";
            status.Text = analyzer.Status + gate + (simulated != null ? "   |   click = interrogate" : "");

            // Keep admin-only controls (Blink Data, Copy) in sync with AdminUnlocked state
            // (which may toggle while the detector window is already open).
            if (diagBtn != null && diagBtn.Visible != Form1.AdminUnlocked) diagBtn.Visible = Form1.AdminUnlocked;
            // Copy follows the same live sync as Blink Data.
            if (copyBtn != null && copyBtn.Visible != Form1.AdminUnlocked) copyBtn.Visible = Form1.AdminUnlocked;
            view.Invalidate();
        }

        // Snapshot: save what is ACTUALLY on screen as the face image for the session report.
        private void CaptureReportSnapshot()
        {
            // The same render the session log uses, so the report image matches what is on screen,
            // overlays included.
            byte[] shot = RenderViewJpeg();
            if (shot != null && shot.Length > 0)
            {
                FaceSessionLog.SetManualSnapshot(shot);
                if (snapBtn != null) snapBtn.Text = "Saved ✓";
            }
            else if (snapBtn != null) snapBtn.Text = "No frame";
        }

        // Render the detector's CURRENT on-screen view (zoom/pan/dots markup, whole-image fit) to
        // JPEG bytes by painting the panel to a bitmap.
        private byte[] RenderViewJpeg()
        {
            try
            {
                // A zero-size panel, such as in a minimized window, returns null.
                if (view == null || view.Width <= 0 || view.Height <= 0) return null;
                using (Bitmap bmp = new Bitmap(view.Width, view.Height))
                {
                    // DrawToBitmap runs the panel's paint handler, so the JPEG holds the overlays,
                    // meter and text as well as the frame; while starting it is the spinner.
                    view.DrawToBitmap(bmp, new Rectangle(0, 0, view.Width, view.Height));
                    using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
                    {
                        bmp.Save(ms, ImageFormat.Jpeg);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        private void SetFrame(byte[] jpeg)
        {
            try
            {
                using (var ms = new System.IO.MemoryStream(jpeg))
                using (var img = Image.FromStream(ms))
                {
                    var copy = new Bitmap(img);   // detach from the stream + fix pixel format
                    // The new bitmap is swapped in before the old one is disposed, so frame never
                    // refers to a disposed bitmap; a bad JPEG leaves the previous frame in place.
                    var old = frame;
                    frame = copy;
                    if (old != null) old.Dispose();
                }
            }
            catch { }
        }

        // Pan/zoom of the view over the full frame (kept fully inside the image).
        private float zoom = 1f, panCx = .5f, panCy = .5f;
        /// <summary>
        /// Clamps to 0..1; keeps the wheel anchor on the image edge when the cursor is over the
        /// letterbox.
        /// </summary>
        private static float Clamp01(float v) { return v < 0 ? 0 : v > 1 ? 1 : v; }
        /// <summary>
        /// Half the visible fraction bounds the centre so the window never crosses the frame edge:
        /// zoom 2 allows 0.25..0.75, and zoom 1 pins both coordinates to 0.5.
        /// </summary>
        private void ClampPan()
        {
            float half = 1f / zoom / 2f;
            panCx = Math.Max(half, Math.Min(1 - half, panCx));
            panCy = Math.Max(half, Math.Min(1 - half, panCy));
        }
        private void UpdateFollowBtn()
        {
            if (followBtn == null) return;
            followBtn.Text = followFace ? "Following" : "Follow Face";
            followBtn.BackColor = followFace ? Color.FromArgb(40, 90, 70) : Color.FromArgb(28, 40, 56);
        }
        /// <summary>
        /// Zooms about the cursor: it finds the frame point under it, scales zoom by 1.15 per notch
        /// within 1..6, then recentres so that point stays under the cursor. Example at zoom 1 with
        /// the cursor three quarters across: anchor 0.75, new zoom 1.15, panCx = 0.75 - 0.8696 *
        /// 0.25 ≈ 0.533, which is inside the clamp range 0.435..0.565.
        /// </summary>
        private void OnViewWheel(object sender, MouseEventArgs e)
        {
            // With no fitted image there is no mapping from cursor to frame, so the wheel is
            // ignored.
            if (lastImg.Width <= 0 || lastImg.Height <= 0) return;
            float fx = Clamp01((float)(e.X - lastImg.Left) / lastImg.Width);
            float fy = Clamp01((float)(e.Y - lastImg.Top) / lastImg.Height);
            float oldW = 1f / zoom, oldH = 1f / zoom;
            float anchorFX = panCx - oldW / 2f + fx * oldW;   // frame point under cursor
            float anchorFY = panCy - oldH / 2f + fy * oldH;
            zoom = Math.Max(ZoomMin, Math.Min(ZoomMax, zoom * (e.Delta > 0 ? 1.15f : 1f / 1.15f)));
            float newW = 1f / zoom, newH = 1f / zoom;
            panCx = anchorFX - newW * (fx - 0.5f);            // keep it under the cursor
            panCy = anchorFY - newH * (fy - 0.5f);
            ClampPan();
            // Manual zoom ends follow mode so the two don't fight.
            if (followFace) { followFace = false; UpdateFollowBtn(); }
            view.Invalidate();
        }
        /// <summary>
        /// Records the drag origin; right and middle buttons don't start a drag. The stress handler
        /// is a separate MouseDown subscriber and runs for any button.
        /// </summary>
        private void OnViewMouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            dragging = true;
            dragStartPx = e.Location;
            dragStartCx = panCx; dragStartCy = panCy;
        }
        private void OnViewMouseMove(object sender, MouseEventArgs e)
        {
            // Dragging pans only when zoomed in; at zoom 1 ClampPan would pin the centre anyway.
            if (!dragging || lastImg.Width <= 0 || zoom <= 1.001f) return;
            float size = 1f / zoom;
            // The offset is taken from the drag start: dragging one full image width moves the
            // centre by one visible width, e.g. 100 px right on a 400 px image at zoom 2 moves
            // panCx left by 0.125.
            panCx = dragStartCx - (float)(e.X - dragStartPx.X) / lastImg.Width * size;
            panCy = dragStartCy - (float)(e.Y - dragStartPx.Y) / lastImg.Height * size;
            ClampPan();
            if (followFace) { followFace = false; UpdateFollowBtn(); }
            view.Invalidate();
        }
        private void OnViewMouseUp(object sender, MouseEventArgs e) { dragging = false; }

        /// <summary>
        /// Paints only from state left by OnTick: the spinner while starting, otherwise the
        /// pan/zoom window of the frame fitted into the panel, landmarks, meter, verdict and HUD
        /// panels in that order, each drawing over the one before.
        /// </summary>
        private void OnViewPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.Clear(CBg);

            Rectangle area = view.ClientRectangle;

            // While the camera + model are coming up, show a spinner instead of a blank pane.
            if (starting)
            {
                DrawLoading(g, area);
                return;
            }

            Rectangle img = area;
            if (frame != null)
            {
                // Letterboxed fit, e.g. a 640x480 frame in a 500x400 panel scales by 0.78125 to
                // 500x375 and sits 12 px from the top.
                img = Fit(frame.Width, frame.Height, area);
                lastImg = img;
                // Virtual PAN/ZOOM over the WHOLE frame - no aspect crop, nothing
                // lost; face/landmarks stay proportional.
                float sc = 1f / zoom;
                float scy = 1f / zoom;
                float ox = (panCx - sc / 2f);
                float oy = (panCy - scy / 2f);
                // The source rectangle is the visible window in frame pixels, e.g. zoom 2 centred
                // on a 640x480 frame gives (160,120) and 320x240, stretched over the fitted
                // rectangle.
                int srcX = (int)(ox * frame.Width), srcY = (int)(oy * frame.Height);
                int srcW = Math.Max(1, (int)(sc * frame.Width)), srcH = Math.Max(1, (int)(scy * frame.Height));
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(frame, img, new Rectangle(srcX, srcY, srcW, srcH), GraphicsUnit.Pixel);
            }
            else
            {
                // With no frame (the simulated backend) a label and reticle stand in for video.
                using (var f = new Font("Segoe UI", 10f))
                using (var b = new SolidBrush(CDim))
                    g.DrawString("SIMULATED - no camera", f, b, 14, 14);
                DrawReticle(g, area);
            }

            // Render the OVERLAY from the latest sample. Hold the last good
            // landmarks ~0.6s when a frame misses, so the face model doesn't pop
            // in/out on low confidence.
            var s = latest;
            // The score is read once so the meter and the verdict agree within this paint.
            float score = scorer.Score;
            float[] lm = null;
            // The current sample's landmarks when the set is full, otherwise the held set for up
            // to 600 ms after it was stored.
            if (s != null && s.FaceFound && s.Landmarks != null && s.Landmarks.Length >= 1404) lm = s.Landmarks;
            else if (holdLm != null && clock.ElapsedMilliseconds - holdLmMs < 600) lm = holdLm;
            if (frame != null && lm != null)   // landmarks are in image coords - skip without a frame
                DrawLandmarks(g, lm, img);
            DrawMeter(g, area, score);

            string verdict; Color vc;
            // At or above LieAt reads DECEPTION, at or below TruthBelow TRUTHFUL, and anything
            // between INCONCLUSIVE.
            if (score >= scorer.Tuning.LieAt) { verdict = "DECEPTION"; vc = CRed; }
            else if (score <= scorer.Tuning.TruthBelow) { verdict = "TRUTHFUL"; vc = CGreen; }
            else { verdict = "INCONCLUSIVE"; vc = CAmber; }

            // Flash the verdict while in DECEPTION so it can't be missed.
            bool flash = score >= scorer.Tuning.LieAt && (Environment.TickCount / 300) % 2 == 0;
            // flash alternates every 300 ms of TickCount; the view repaints every tick, so the
            // headline switches between white and red at about that rate.
            using (var headline = new Font("Segoe UI", 15f, FontStyle.Bold))
            {
                var col = flash ? Color.White : vc;
                using (var b = new SolidBrush(col))
                {
                    // The measured width centres the headline horizontally in the panel.
                    float hw = g.MeasureString(verdict, headline).Width;   // pixel width
                    g.DrawString(verdict, headline, b, area.Left + (area.Width - hw) / 2f, area.Top + 10);
                }
            }
            // The HUD panels draw after the headline, over the video and landmarks.
            DrawBlinkReadout(g, area);
            DrawLiveTells(g, area);
            DrawTellCounts(g, area);
            DrawSignalBars(g, area, s);
        }

        // Always-on blink counter (top-left) - cumulative total + rate/min over a
        // 10 s window.
        private void DrawBlinkReadout(Graphics g, Rectangle a)
        {
            float perMin = blinkWin.Count / 10f * 60f;    // per-second * 60 in 10 s window
            using (var bg = new SolidBrush(Color.FromArgb(150, 10, 16, 24)))
                g.FillRectangle(bg, 8, 8, 128, 42);
            using (var f = new Font("Segoe UI", 9.5f, FontStyle.Bold))
            using (var c = new SolidBrush(CCyan))
            {
                g.DrawString("BLINKS  " + blinkTotal, f, c, 14, 11);
                g.DrawString(perMin.ToString("0") + " / min", f, c, 14, 29);
            }
        }

        private void DrawLiveTells(Graphics g, Rectangle a)
        {
            // Lists recent tells newest first from y = 58 at 20 px per row, stopping once y
            // reaches a.Height - 300; a panel 358 px tall or less shows none.
            int y = 58;
            using (var listF = new Font("Segoe UI", 9.5f, FontStyle.Bold))
            using (var b = new SolidBrush(CAmber))
            {
                for (int i = recent.Count - 1; i >= 0 && y < a.Height - 300; i--)
                {
                    g.DrawString("▸ " + recent[i].Name, listF, b, 14, y);
                    y += 20;
                }
            }
        }

        // Tell counts: every tell shown faded when 0 and at full weight once it has
        // fired, rolled up over the whole interaction - so they read as a summary, not
        // a live ticker. Bar scales to the most-seen tell.
        private void DrawTellCounts(Graphics g, Rectangle a)
        {
            FaceTellId[] ids = (FaceTellId[])Enum.GetValues(typeof(FaceTellId));
            int rowH = 15, headH = 16, pad = 6, boxW = 170;
            // Height grows with the number of tell ids: 15 px rows plus 16 for the heading and 6
            // px padding top and bottom, e.g. 8 ids give 148 px.
            int boxH = ids.Length * rowH + headH + pad * 2;
            // Anchored 96 px above the panel bottom, above the signal bars, unless that would push
            // it above y = 58.
            int x0 = 8, y0 = a.Bottom - 96 - boxH;
            if (y0 < 58) y0 = 58;   // never climb into the headline

            using (var bgBrush = new SolidBrush(Color.FromArgb(140, 10, 16, 24)))
                g.FillRectangle(bgBrush, x0, y0, boxW, boxH);
            using (var head = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            using (var hb = new SolidBrush(CDim))
                g.DrawString("TELL COUNTS", head, hb, x0 + 8, y0 + 4);

            // max starts at 1, so the bar fraction never divides by zero and all-zero counts draw
            // empty bars.
            int max = 1;
            for (int i = 0; i < tellCount.Length; i++) if (tellCount[i] > max) max = tellCount[i];

            using (var f = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            {
                for (int i = 0; i < ids.Length; i++)
                {
                    int id = (int)ids[i];
                    int v = (id >= 0 && id < tellCount.Length) ? tellCount[id] : 0;
                    int y = y0 + pad + headH + i * rowH;
                    // Bars are relative to the most-seen tell, e.g. counts of 3 and 6 draw half
                    // and full bars.
                    float frac = (float)v / max;
                    using (var track = new SolidBrush(Color.FromArgb(36, 48, 64)))
                        g.FillRectangle(track, x0 + 8, y + 9, boxW - 50, 3);
                    using (var fill = new SolidBrush(v > 0 ? CAmber : Color.FromArgb(60, 74, 92)))
                        g.FillRectangle(fill, x0 + 8, y + 9, (boxW - 50) * frac, 3);
                    Color label = v > 0 ? Color.White : CDim;
                    using (var lb = new SolidBrush(label))
                        g.DrawString(FaceTells.Name(ids[i]), f, lb, x0 + 8, y);
                    using (var vb = new SolidBrush(v > 0 ? CAmber : CDim))
                        g.DrawString(v.ToString(), f, vb, x0 + boxW - 34, y);
                }
            }
        }

        /// <summary>
        /// Five deviation bars stacked upward from 20 px above the bottom, 16 px apart; TENSION
        /// uses the same three-value mean that OnTick logs, compared to the baseline's Tension.
        /// </summary>
        private void DrawSignalBars(Graphics g, Rectangle a, FaceSample s)
        {
            if (s == null) return;
            FaceBaseline b = scorer.Baseline;
            int x = 120, barW = a.Width - x - 50, y = a.Bottom - 20;
            DrawBar(g, "GAZE", Dev(s.GazeAway, b.GazeAway), x, y, barW);
            DrawBar(g, "LIP", Dev(s.LipPress, b.LipPress), x, y - 16, barW);
            DrawBar(g, "BROW", Dev(s.BrowRaise, b.BrowRaise), x, y - 32, barW);
            DrawBar(g, "EYES", Dev(s.EyeWiden, b.EyeWiden), x, y - 48, barW);
            DrawBar(g, "TENSION", Dev((s.LipPress + s.BrowLower + s.NoseWrinkle) / 3f, b.Tension), x, y - 64, barW);
        }

        // Deviation above baseline (0 at or below baseline - never negative).
        private static float Dev(float v, float baseline)
        {
            // Example: a value of 0.7 against a baseline of 0.4 gives 0.3; values below the
            // baseline give 0, and gaps over 1 are capped at 1.
            float d = v - baseline;
            return d < 0 ? 0f : (d > 1 ? 1f : d);
        }

        private static Rectangle Fit(int iw, int ih, Rectangle area)
        {
            // A non-positive image size returns the area unchanged.
            if (iw <= 0 || ih <= 0) return area;
            // The smaller of the two scale factors fits the whole image without cropping; the
            // leftover space is split evenly on both sides.
            float sc = Math.Min((float)area.Width / iw, (float)area.Height / ih);
            int w = (int)(iw * sc), h = (int)(ih * sc);
            return new Rectangle(area.Left + (area.Width - w) / 2, area.Top + (area.Height - h) / 2, w, h);
        }

        // "Loading Face Detector" spinner shown until the first real frame/analyzer is ready.
        private void DrawLoading(Graphics g, Rectangle a)
        {
            int cx = a.Left + a.Width / 2, cy = a.Top + a.Height / 2;

            // Comet-dot spinner: 12 dots on a ring, head rotates, tail fades.
            int dots = 12, radius = 26;
            // TickCount / 90 advances the ring angle by one radian every 90 ms; dot i sits i
            // twelfths of a turn behind that angle, with alpha rising from 30 at i = 0 to 231 at i
            // = 11.
            double t = Environment.TickCount / 90.0;
            for (int i = 0; i < dots; i++)
            {
                double ang = t - i * (2 * Math.PI / dots);
                float dx = (float)(cx + Math.Cos(ang) * radius);
                // The ring is centred 44 px above the middle so the two text lines below it stay
                // clear.
                float dy = (float)((cy - 44) + Math.Sin(ang) * radius);
                using (var b = new SolidBrush(Color.FromArgb((30 + (i * 220 / dots)), CCyan)))
                    g.FillEllipse(b, dx - 3, dy - 3, 6, 6);
            }

            using (var head = new Font("Segoe UI", 11.5f, FontStyle.Bold))
            using (var hb = new SolidBrush(CCyan))
            {
                string hl = "Loading Face Detector…";
                float hw = g.MeasureString(hl, head).Width;
                g.DrawString(hl, head, hb, cx - hw / 2f, cy + 2);
            }
            using (var sub = new Font("Segoe UI", 8.5f))
            using (var sb = new SolidBrush(CDim))
            {
                string s = "starting camera + model";
                float sw = g.MeasureString(s, sub).Width;
                g.DrawString(s, sub, sb, cx - sw / 2f, cy + 26);
            }
        }

        // Subtle scanning frame - only drawn when there's no camera image.
        private void DrawReticle(Graphics g, Rectangle a)
        {
            int cx = a.Left + a.Width / 2, cy = a.Top + a.Height / 2;
            // The circle's radius is a fifth of the smaller panel side; each short tick line
            // crosses the circle at one of its four compass points.
            int r = Math.Min(a.Width, a.Height) / 5;
            using (var pen = new Pen(Color.FromArgb(90, CCyan), 1.5f))
            {
                g.DrawEllipse(pen, cx - r, cy - r, r * 2, r * 2);
                g.DrawLine(pen, cx - r - 10, cy, cx - r + 6, cy);
                g.DrawLine(pen, cx + r - 6, cy, cx + r + 10, cy);
                g.DrawLine(pen, cx, cy - r - 10, cx, cy - r + 6);
                g.DrawLine(pen, cx, cy + r - 6, cx, cy + r + 10);
            }
        }

        // Landmarks are normalized to the CAMERA FRAME. We render the whole frame
        // (no crop/stretch), so map lm -> pixels through the centered Fit rect.
        // A bounding box plus dots only - NO outlines/polygons.
        private void DrawLandmarks(Graphics g, float[] lm, Rectangle img)
        {
            // Map a normalized frame coord through the current pan/zoom (same as the video).
            // Box + dots are in SCREEN space from here.
            float sc = 1f / zoom, scy = 1f / zoom;
            // Same mapping as the frame draw: screen = image origin + (lm - offset) / visible
            // fraction * image size. At zoom 2 centred the offset is 0.25, so a landmark at x 0.5
            // lands mid-image and one at 0.2 falls left of it and is clipped.
            float ox = (panCx - sc / 2f), oy = (panCy - scy / 2f);
            int n = lm.Length / 3;

            // Bound box: thin cyan rectangle around the landmark extent.
            float minX = 1, minY = 1, maxX = 0, maxY = 0;
            for (int i = 0; i < n; i++)
            {
                float x = lm[i * 3], y = lm[i * 3 + 1];
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            // The previous clip is saved here and restored at the end, so later overlays can draw
            // across the whole panel.
            Region prev = g.Clip;             // keep the box and dots inside the image
            g.SetClip(img);
            var bx = (img.Left + (minX - ox) / sc * img.Width);
            var by = (img.Top + (minY - oy) / scy * img.Height);
            var bw = (maxX - minX) / sc * img.Width;
            var bh = (maxY - minY) / scy * img.Height;
            using (var pen = new Pen(CCyan, 1.5f))
                g.DrawRectangle(pen, bx, by, bw, bh);

            using (var p = new SolidBrush(Color.FromArgb(180, CCyan)))
            {
                // Example: a stride of 3 draws landmarks 0, 3, 6 and so on.
                int step = Math.Max(1, DotStride);   // density control: every Nth landmark
                for (int i = 0; i < n; i += step)
                {
                    float x = img.Left + (lm[i * 3] - ox) / sc * img.Width;
                    float y = img.Top + (lm[i * 3 + 1] - oy) / scy * img.Height;
                    // Each dot is centred on its landmark with side DotSize, whichever shape is
                    // chosen.
                    if (DotRound) g.FillEllipse(p, x - DotSize / 2, y - DotSize / 2, DotSize, DotSize);
                    else g.FillRectangle(p, x - DotSize / 2, y - DotSize / 2, DotSize, DotSize);
                }
            }
            g.Clip = prev;
            prev.Dispose();
        }

        /// <summary>
        /// Vertical gauge on the right running from 40 px below the top to 80 px above the bottom,
        /// filled from the bottom by score read as a percent and coloured from green at 0 to red at
        /// 100; e.g. 50 gives a half fill in (156,140,100).
        /// </summary>
        private void DrawMeter(Graphics g, Rectangle a, float score)
        {
            const int w = 26, margin = 14;
            int x = a.Right - w - margin;
            int y = a.Top + 40;
            int h = a.Height - 120;

            using (var back = new SolidBrush(Color.FromArgb(30, 42, 58)))
                g.FillRectangle(back, x, y, w, h);

            // The cast truncates, so a fill under one pixel draws nothing.
            int fillH = (int)(h * (score / 100f));
            Color col = Lerp(CGreen, CRed, score / 100f);
            using (var fill = new SolidBrush(col))
                g.FillRectangle(fill, x, y + h - fillH, w, fillH);

            using (var border = new Pen(Color.FromArgb(70, 100, 120)))
                g.DrawRectangle(border, x, y, w, h);

            using (var f = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (var b = new SolidBrush(CDim))
            {
                g.DrawString("DECEPTION", f, b, x - 66, y - 20);
                using (var cb = new SolidBrush(col))
                    g.DrawString(((int)score) + "%", f, cb, x - 4, y + h + 4);
            }
        }

        /// <summary>
        /// The label sits 100 px left of the bar; the fill covers v of the width, coloured from
        /// cyan at 0 to red at 1.
        /// </summary>
        private void DrawBar(Graphics g, string label, float v, int x, int y, int w)
        {
            if (v < 0) v = 0; if (v > 1) v = 1;
            using (var f = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (var b = new SolidBrush(CDim))
                g.DrawString(label, f, b, x - 100, y - 2);
            using (var back = new SolidBrush(Color.FromArgb(30, 42, 58)))
                g.FillRectangle(back, x, y, w, 10);
            using (var fill = new SolidBrush(Lerp(CCyan, CRed, v)))
                g.FillRectangle(fill, x, y, (int)(w * v), 10);
        }

        /// <summary>
        /// Per-channel linear blend with t clamped to 0..1; the three-argument FromArgb makes the
        /// result fully opaque.
        /// </summary>
        private static Color Lerp(Color a, Color b, float t)
        {
            if (t < 0) t = 0; if (t > 1) t = 1;
            return Color.FromArgb(
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// The buffered paint styles draw through an off-screen buffer so the repaint every tick
        /// does not flicker; Selectable plus TabStop let the MouseEnter handler's Focus succeed,
        /// which the panel needs to receive wheel messages.
        /// </summary>
        private sealed class DoubleBufferedPanel : Panel
        {
            public DoubleBufferedPanel()
            {
                DoubleBuffered = true;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint
                    | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
                TabStop = true;   // focusable, so the mouse wheel reaches the panel
            }
        }

        /// <summary>
        /// Stops the timer first so no tick runs against the disposed analyzer; disposing analyzer
        /// covers whichever backend is live, and clearing open lets ShowWindow build a new window.
        /// </summary>
        private void Shutdown()
        {
            try { if (timer != null) { timer.Stop(); timer.Dispose(); } } catch { }
            try { if (analyzer != null) analyzer.Dispose(); } catch { }
            try { if (frame != null) frame.Dispose(); } catch { }
            open = null;
        }

        // Admin "Blink Data": dump diagnostics for blink/face-detect debugging
        // (counts + window + face/EAR state + analyzer details) to the clipboard and a desktop file.
        private void DumpBlinkDiagnostics()
        {
            // Builds a plain-text snapshot of the backend, blink counters, latest EAR, view and
            // baseline, plus the camera backend's own Diagnostics text, then saves it to a
            // timestamped file on the desktop and copies it to the clipboard. A failed file write
            // only changes the path shown in the message; any other exception shows its message
            // instead.
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("=== USB POLYGRAPH - FACE / BLINK DIAGNOSTICS ===");
                sb.AppendLine("when          : " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("analyzer      : " + (analyzer != null ? analyzer.Status : "none"));
                sb.AppendLine("backend       : " + (onnx != null ? "ONNX camera" : (simulated != null ? "Simulated" : "none")));
                sb.AppendLine("HUD blinkTotal: " + blinkTotal + "   window(10s): " + blinkWin.Count);
                var s = latest;
                sb.AppendLine("latest face   : " + (s != null ? s.FaceFound.ToString() : "null") + "   EAR=" + (s != null ? s.Ear.ToString("0.000") : "-"));
                sb.AppendLine("view zoom/pan : " + zoom.ToString("0.0") + "x  (" + panCx.ToString("0.00") + "," + panCy.ToString("0.00") + ")");
                sb.AppendLine("baseline ready: " + scorer.Baseline.Ready.ToString() + "   base.BlinkRate=" + scorer.Baseline.BlinkRate.ToString("0.000"));
                sb.AppendLine();
                // Only the camera backend adds per-frame detail; the simulated one gets a note
                // instead.
                if (onnx != null) sb.AppendLine(onnx.Diagnostics());
                else sb.AppendLine("(simulated backend - blinks are synthetic; no camera EAR to analyze)");
                string report = sb.ToString();
                string file;
                try
                {
                    file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        "usbpoly_blinkdiag_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                    System.IO.File.WriteAllText(file, report);
                }
                catch { file = "(could not write file)"; }
                try { Clipboard.SetText(report); } catch { }
                MessageBox.Show(this, "Copied to clipboard and saved to:\n" + file + "\n\nPaste it to Claude.",
                    "Blink Data", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { MessageBox.Show(this, "diag error: " + ex.Message); }
        }
    }
}
