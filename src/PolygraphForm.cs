/*
 * Runs the exam screen. A PolygraphView paints the whole graph area, and real WinForms buttons and
 * a slider are laid over the boxes that view computes. One constructor starts a live exam, either
 * scripted through swExamData or open. The other rebuilds samples, questions and events from a
 * saved SessionData into the shared Form1.myPolygraph and goes straight to review. Two timers
 * split the work: tmrUSBPoll takes a sample every pollMs and advances the script, while tmrRender
 * (about 30 fps) moves controls, drifts the stress target, beeps with the pulse and repaints.
 * Hotkeys, button handlers and the exam clock all check bPaused and bReview before acting, and
 * closing the window restores the shared polygraph state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;

using Pelrerio.Libs;

namespace USBPolygraph2
{
    //**********************************************************************
    // PolygraphForm
    public class PolygraphForm : Form
    {
        // Exam state -------------------------------------------------------------------

        private swExamData examData = null;

        /// <summary>
        /// True while the exam is paused, whether by the user or by an unplug; togglePause copies
        /// it into Form1.myPolygraph.bPause and starts or stops the exam clock to match.
        /// </summary>
        private bool bPaused;
        /// <summary>
        /// Set only by applyUnplugPause, so reconnecting resumes a pause the unplug caused and
        /// never one the user chose.
        /// </summary>
        private bool bAutoPausedByUnplug;   // distinguishes unplug from user pause
        /// <summary>
        /// Becomes true on the first connected poll; until then a disconnected reading means the
        /// device was never plugged in, not that it was pulled out.
        /// </summary>
        private bool bSeenConnected;        // don't pause before any data existed

        /// <summary>
        /// Feeds ExamElapsed for live exams. The live constructor starts it, togglePause stops and
        /// restarts it outside review, and enterReview stops it for good.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch examClock = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// Counts of body-language and buzzer marks shown on the side buttons. Each wraps back to 0
        /// once it passes 99, and the file constructor rebuilds them from the saved events.
        /// </summary>
        public int nBadBodyCount;
        public int nBuzzerCount;

        /// <summary>
        /// True for an open interrogation: there is no scripted question list, the End Session
        /// button appears, and the poll tick never touches examData.
        /// </summary>
        public bool bOpenExam;

        /// <summary>
        /// Gate for both timer ticks, SizeChanged and the clock restart in togglePause. It is false
        /// until a constructor finishes and again after the form closes.
        /// </summary>
        public bool bFormInitted = false;

        /// <summary>
        /// UI strings with English defaults; setUILanguage overwrites all of them from
        /// Form1.localized for the current language.
        /// </summary>
        public string sPause = "Pause";
        public string sContinue = "Continue";
        public string sPolygraph_Connected = "Polygraph connected";
        public string sPolygraph_Not_Connected = "Polygraph not connected";
        public string sYes = "Yes";
        public string sNo = "No";
        public string sBadBody = "Bad Body Language";
        public string sTruthful = "Truthful";
        public string sLie = "Lie";
        public string sUndetermined = "Undetermined";
        public string strPulse = "Pulse";
        public string strSkinGalv = "Skin Galvanometry";
        public string strBreath = "Breathing";

        private USBPolygraph2.UI.PolygraphView view;
        private System.Windows.Forms.Button butBuzzer;
        private System.Windows.Forms.Button butFacial;
        private System.Windows.Forms.Button butEndSession;
        private System.Windows.Forms.Button butSaveSession;
        private System.Windows.Forms.Button butReport;
        private System.Windows.Forms.Button butExit;
        /// <summary>
        /// Scale the prompt and side fonts were last built for; -1 forces the first LayoutControls
        /// call to build them.
        /// </summary>
        private float lastFontScale = -1f;
        /// <summary>
        /// Device index the polygraph had before a loaded session replaced it; -1 means there is
        /// nothing to restore on close.
        /// </summary>
        private int savedDeviceIndex = -1;
        /// <summary>
        /// False while a finished exam is not on disk; it drives the Save/Saved button text and the
        /// question asked on close.
        /// </summary>
        private bool bSessionSaved;
        private System.Windows.Forms.Timer tmrRender;
        private USBPolygraph2.UI.PulseBeep pulseBeep;
        /// <summary>
        /// Once set it is never cleared in this form. Live keys and marking buttons are then
        /// ignored, and the slider browses the recorded samples.
        /// </summary>
        private bool bReview;
        /// <summary>
        /// Question under the slider as set by updateReview; null when no question covers that
        /// sample or there is no exam data.
        /// </summary>
        private swExamDatum reviewDatum;
        /// <summary>
        /// Records whether this form asked the MDI frame for full screen, so Escape, save, report,
        /// end session and close can undo it; forceMaximized does nothing while it is set.
        /// </summary>
        private bool bMovieFullScreen;
        private int pollMs = 500;                 // sample interval (ms); Ctrl+Up/Down changes it
        /// <summary>
        /// NowMs time at which the next sample is due; tmrUSBPoll_Tick moves it forward by pollMs,
        /// or restarts it from now after a stall.
        /// </summary>
        private long nextPollMs;
        public bool ShowDiagnostics;

        // Spy Movie mode: collapse to a finished movie = graph + prompt + response
        // and nothing else.  ShowMovieMenu brings the menus back on demand.
        public bool ShowMovieMenu;

        // Up / Down arrow held: stress target drifts while the key stays down.
        private int stressHoldDir;
        /// <summary>
        /// Time of the last drift step, so updateStressHold can scale the drift by the real elapsed
        /// time.
        /// </summary>
        private long stressHoldLastMs;
        /// <summary>
        /// Target change per second of hold; at a 33 ms render tick that is about 0.45 × 0.033 ≈
        /// 0.015 per step.
        /// </summary>
        private const double StressHoldRatePerSec = 0.45;

        /// <summary>
        /// Snapshot of a live exam, built on the first CurrentSession call and returned again on
        /// every later call.
        /// </summary>
        private USBPolygraph2.UI.SessionData currentSession;

        /// <summary>
        /// Win32 call isKeyHeld uses to read whether an arrow key is physically down at this
        /// moment, apart from the key messages the form receives.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
        private static extern short GetAsyncKeyState(int vKey);

        //===================================================================
        #region Public API used by PolygraphView

        public swExamData ExamData { get { return examData; } }
        public bool IsReview { get { return bReview; } }
        public bool IsPaused { get { return bPaused; } }
        /// <summary>
        /// Sample index under the slider; in review the slider spans 0 to the last sample.
        /// </summary>
        public int ReviewIndex { get { return trackBarQASlider.Value; } }
        public swExamDatum ReviewDatum { get { return reviewDatum; } }
        public string PromptText { get { return labelPrompt.Text; } }
        /// <summary>
        /// True when either scripted prompt button is showing.
        /// </summary>
        public bool PromptButtonsVisible { get { return butLeft.Visible || butRight.Visible; } }

        // Time the exam has run (frozen while paused or reviewing).
        public TimeSpan ExamElapsed
        {
            get
            {
                // A loaded session has no recording stopwatch; compare runs by duration.
                return LoadedSession != null
                    ? TimeSpan.FromSeconds(LoadedSession.DurationSec)
                    : examClock.Elapsed;
            }
        }

        // When this exam range / session began, for the file date.
        public DateTime StartedAt { get; private set; }

        // The session file this form is reviewing, or null for a live exam.
        public USBPolygraph2.UI.SessionData LoadedSession { get; private set; }

        #endregion

        //===================================================================
        public PolygraphForm(bool bOpenExam)
        {
            InitializeComponent();
            bFormInitted = false;
            // Cleared here and set again as the last step of PolygraphForm_FormClosed, so Form1
            // can tell that this window is open.
            Form1.bPolygraphFormClosed = false;
            this.bOpenExam = bOpenExam;

            // Must run before setUILanguage, which writes the text of butBuzzer and the other
            // buttons created there; butBuzzer is used without a null check.
            setupSpyScreen();
            FormClosing += new FormClosingEventHandler(PolygraphForm_FormClosing);

            // Returns at once for open interrogations, so examData stays null there and the poll
            // tick's open branch never uses it.
            initExam();

            int nLang = (int)Form1.localized.mLanguage;
            toolStripStatusLabel1.Text = Form1.localized.Search_For_Array[nLang];
            butRight.Text = Form1.localized.Next_Array[nLang];
            butLeft.Text = Form1.localized.Back_Array[nLang];
            setUILanguage();

            Form1.myPolygraph.StartNewPolygraphExam();
            // The clock starts only after setUILanguage has run; togglePause will not start it
            // earlier because bFormInitted is still false.
            examClock.Start();
            StartedAt = DateTime.Now;
            // In movie mode, go full screen with the menu up once the window loads.
            Load += delegate
            {
                // Deferred to Load because setMovieFullScreen needs MdiParent, which cannot be set
                // before the constructor returns.
                if (Form1.bMovieMode)
                {
                    setMovieFullScreen(true);
                    ShowMovieMenu = true;
                }
            };
            // Clears any stress boost left from an earlier exam, so the new recording starts
            // neutral.
            Form1.myPolygraph.ResetStressBoost();

            // Only from here on may the timers and SizeChanged act on the form.
            bFormInitted = true;
        }

        // Open a previously saved session for review.  Everything needed by the
        // data model and the results renderer comes from the file: the data
        // stream, the questions with their sample ranges, and the events.  The
        // exam is "pre-completed", so the form goes straight to review.
        public PolygraphForm(USBPolygraph2.UI.SessionData session)
        {
            InitializeComponent();
            bFormInitted = false;
            Form1.bPolygraphFormClosed = false;

            // A non-null LoadedSession makes ExamElapsed use the file's duration and makes
            // CurrentSession return the file's data.
            LoadedSession = session;
            StartedAt = session.Started;
            bOpenExam = session.OpenInterrogation;

            setupSpyScreen();
            FormClosing += new FormClosingEventHandler(PolygraphForm_FormClosing);

            tmrUSBPoll.Enabled = false;     // no live data while reviewing a file

            // Use the recording channel layout for review data too, or ADC2
            // (skin) lands on the wrong axis.
            swPolyGraph poly = Form1.myPolygraph;
            // Kept so PolygraphForm_FormClosed can put the live device index back.
            savedDeviceIndex = poly.nDeviceConnectedIndex;
            poly.nDeviceConnectedIndex = session.Device;

            poly.ResetStressBoost();        // no boost bleed into recordings
            poly.StartNewPolygraphExam();   // reset data stream / indexes
            // Each stored sample becomes a datum. The fourth argument alternates by index (sample
            // 0 gives -1, sample 1 gives +1, and so on), and the saved time and boost are copied
            // across.
            for (int i = 0; i < session.Samples.Count; i++)
            {
                var s = session.Samples[i];
                var datum = new swPolyGraphData(s.Pulse, s.Skin, s.Breath,
                                                (i % 2 == 0) ? -1 : +1, "");
                datum.tActive = s.TimeMs;
                datum.movieBoost = s.Boost;     // replay the saved stress
                poly.data.Add(datum);
            }
            poly.lastIndex = poly.data.Count;  // don't interpolate across the join

            // Rebuild the question list.
            if (!session.OpenInterrogation)
            {
                // Built the same way as in initExam, but the list is filled from the file instead
                // of by the Add* script builders.
                examData = new swExamData(this, labelPrompt, 63, 90, butLeft, butRight);
                foreach (var q in session.Questions)
                {
                    // Relevant questions come back as exam questions and all others as control
                    // questions.
                    var d = new swExamDatum(
                        q.Relevant ? swExamDatum.QType.Q_EXAM : swExamDatum.QType.Q_CONTROL,
                        q.Question, false, false);
                    // Each question is marked as asked and gets its saved answer, flags and sample
                    // range, so FindDatumIndex can map slider positions back to it.
                    d.bQuestionAsked = true;
                    d.bResponse = q.AnswerYes;
                    d.bBadBodyLanguage = q.BodyLanguage;
                    d.bBuzzer = q.Buzzer;
                    d.nDataStartIndex = q.StartSample;
                    d.nDataAnsweredIndex = q.AnsweredSample;
                    d.nDataEndIndex = q.EndSample;
                    // Truthful maps to TRUTH, Deceptive to LIE and Inconclusive to UNKNOWN; any
                    // other value becomes NONE, which updateReview shows as an empty result.
                    d.QuestionResult =
                        q.Result == USBPolygraph2.UI.SessionResult.Truthful ? swExamDatum.TRUTHLIE.TRUTH :
                        q.Result == USBPolygraph2.UI.SessionResult.Deceptive ? swExamDatum.TRUTHLIE.LIE :
                        q.Result == USBPolygraph2.UI.SessionResult.Inconclusive ? swExamDatum.TRUTHLIE.UNKNOWN :
                        swExamDatum.TRUTHLIE.NONE;
                    examData.QData.Add(d);
                }
                // The current index sits one past the last question, so currentQuestionIndex
                // returns -1, and the test is flagged complete.
                examData.nCurExamDatum = examData.QData.Count;
                examData.bTestComplete = true;
            }

            // Rebuild the events, pointed at the question that covers each one.
            foreach (var ev in session.Events)
            {
                // An event is tied to the first question whose StartSample..EndSample range
                // contains its sample, both ends included. For example, sample 120 with ranges
                // 0-100 and 101-200 gives index 1. No match, or an open session with no questions,
                // leaves -1.
                int qIndex = -1;
                for (int i = 0; i < session.Questions.Count; i++)
                {
                    if (ev.Sample >= session.Questions[i].StartSample &&
                        ev.Sample <= session.Questions[i].EndSample) { qIndex = i; break; }
                }
                // The saved sample position and question index go straight into the event list.
                poly.events.Add(new swExamEvent(
                    ev.BodyLanguage ? swExamEventType.BadBodyLanguage : swExamEventType.Buzzer,
                    ev.Sample, qIndex));
                // Any event not flagged as body language counts as a buzzer.
                if (ev.BodyLanguage) nBadBodyCount++; else nBuzzerCount++;
            }

            int nLang = (int)Form1.localized.mLanguage;
            butRight.Text = Form1.localized.Next_Array[nLang];
            butLeft.Text = Form1.localized.Back_Array[nLang];
            setUILanguage();
            // labelPrompt is hidden on this screen, but its text reaches the view through
            // PromptText.
            labelPrompt.Text = USBPolygraph2.UI.UiText.T("SESSION_OPENED") + "  " +
                               System.IO.Path.GetFileName(session.FilePath ?? "");
            // The window title is the file name without its extension, or "Session" when the path
            // is null.
            this.Text = System.IO.Path.GetFileNameWithoutExtension(session.FilePath ?? "Session");

            bSessionSaved = true;   // already on disk — nothing to remind about
            bFormInitted = true;

            // Review is entered last, after the counts, strings and bFormInitted are set, because
            // it fills the slider from the rebuilt data and lays out the controls.
            enterReview();
        }

        // Everything on the graph screen is drawn by PolygraphView; the real
        // controls are moved on top of the drawn boxes.
        private void setupSpyScreen()
        {
            SuspendLayout();
            // This window must fit INSIDE the MDI client: otherwise the graph
            // extends behind the chart panel, which is drawn on top and hides
            // the breathing trace.  Maximized is sized from the
            // MDI client rectangle in forceMaximized, taking effect once
            // SuspendLayout's deferral lifts in ResumeLayout.
            Size = new System.Drawing.Size(1100, 720);
            WindowState = FormWindowState.Maximized;
            BackColor = USBPolygraph2.UI.SpyTheme.WBg;
            // KeyPreview lets the form see keys before the focused child does; the exam hotkeys
            // themselves arrive through ProcessCmdKey.
            KeyPreview = true;
            AutoScroll = false;
            // The MDI frame can win the fight over the size at first paint,
            // restoring the form to its old bounds and pushing the graph off
            // bottom-left (seen in the wild).  Re-assert maximized once the
            // window has shown, and trust whatever Form1 decides after that.
            Shown += delegate
            {
                // BeginInvoke on a disposed form throws, hence the check. Posting the call runs
                // forceMaximized after the Shown handling has finished, and forceMaximized checks
                // IsDisposed again itself.
                if (IsDisposed) return;
                BeginInvoke(new MethodInvoker(forceMaximized));
            };
            statusStrip.Visible = false;
            labelPrompt.Visible = false;   // the prompt is shown in the Spy Movie prompt box
            labelResult.Visible = false;

            // Docked to fill and sent to the back, so every real control stays above the painted
            // surface and can be clicked.
            view = new USBPolygraph2.UI.PolygraphView(this);
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            view.SendToBack();

            butBuzzer = new System.Windows.Forms.Button();
            butBuzzer.Name = "butBuzzer";
            butBuzzer.Click += new EventHandler(butBuzzer_Click);
            Controls.Add(butBuzzer);

            // These buttons are created in code rather than by the designer, so they are null
            // until this method runs; updateSideButtonText checks most of them for null.
            butFacial = new System.Windows.Forms.Button();
            butFacial.Name = "butFacial";
            butFacial.Click += delegate { openFacialAnalysis(); };
            Controls.Add(butFacial);

            butEndSession = new System.Windows.Forms.Button();
            butEndSession.Name = "butEndSession";
            butEndSession.Click += delegate { endSession(); };
            butEndSession.Visible = bOpenExam;   // only open interrogations can end early
            Controls.Add(butEndSession);

            butSaveSession = new System.Windows.Forms.Button();
            butSaveSession.Name = "butSaveSession";
            butSaveSession.Click += delegate { saveSession(); };
            butSaveSession.Visible = false;   // shown once the data is worth keeping
            Controls.Add(butSaveSession);

            butReport = new System.Windows.Forms.Button();
            butReport.Name = "butReport";
            butReport.Click += delegate { openReport(); };
            butReport.Visible = false;
            Controls.Add(butReport);

            butExit = new System.Windows.Forms.Button();
            butExit.Name = "butExit";
            butExit.Click += delegate { exitToHomeMenu(); };
            butExit.Visible = false;   // review-mode only
            Controls.Add(butExit);

            // Colours come from SpyTheme. Only the Save button passes true as the last argument
            // and gets dark text.
            USBPolygraph2.UI.SpyTheme.StyleButton(butLeft, USBPolygraph2.UI.SpyTheme.WCyan, false);
            USBPolygraph2.UI.SpyTheme.StyleButton(butRight, USBPolygraph2.UI.SpyTheme.WCyan, false);
            USBPolygraph2.UI.SpyTheme.StyleButton(butBodyLanguage, USBPolygraph2.UI.SpyTheme.ToColor(USBPolygraph2.UI.SpyTheme.BodyLanguage), false);
            USBPolygraph2.UI.SpyTheme.StyleButton(butBuzzer, USBPolygraph2.UI.SpyTheme.ToColor(USBPolygraph2.UI.SpyTheme.Buzzer), false);
            USBPolygraph2.UI.SpyTheme.StyleButton(butFacial, USBPolygraph2.UI.SpyTheme.WCyan, false);
            USBPolygraph2.UI.SpyTheme.StyleButton(butPause, USBPolygraph2.UI.SpyTheme.WBorder, false);
            butPause.ForeColor = USBPolygraph2.UI.SpyTheme.WText;
            USBPolygraph2.UI.SpyTheme.StyleButton(butEndSession, USBPolygraph2.UI.SpyTheme.ToColor(USBPolygraph2.UI.SpyTheme.Lie), false);
            USBPolygraph2.UI.SpyTheme.StyleButton(butSaveSession, USBPolygraph2.UI.SpyTheme.WCyan, true);
            butSaveSession.ForeColor = USBPolygraph2.UI.SpyTheme.WBg;
            USBPolygraph2.UI.SpyTheme.StyleButton(butReport, USBPolygraph2.UI.SpyTheme.WCyan, false);
            USBPolygraph2.UI.SpyTheme.StyleButton(butExit, USBPolygraph2.UI.SpyTheme.ToColor(USBPolygraph2.UI.SpyTheme.Lie), false);

            // Side buttons: text offset to the right of the drawn icon badge,
            // and no Tab stops, so keyboard focus never leaves a second
            // highlighted box next to the hovered one.
            foreach (var b in new System.Windows.Forms.Button[] {
                       butBodyLanguage, butBuzzer, butFacial, butPause,
                       butEndSession, butSaveSession, butReport, butExit })
            {
                b.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                b.Padding = new System.Windows.Forms.Padding(8, 0, 0, 0);
                b.TabStop = false;
            }
            butLeft.TabStop = false;
            butRight.TabStop = false;
            // With AutoSize off, LayoutControls sets the slider height itself (at least 28 px);
            // the slider stays hidden until review.
            trackBarQASlider.AutoSize = false;
            trackBarQASlider.TickStyle = TickStyle.None;
            trackBarQASlider.BackColor = USBPolygraph2.UI.SpyTheme.ToColor(USBPolygraph2.UI.SpyTheme.Panel);
            trackBarQASlider.Visible = false;

            foreach (var c in new Control[] { butLeft, butRight, butBodyLanguage, butBuzzer, butFacial,
                                              butPause, butEndSession, butSaveSession, butReport, butExit,
                                              trackBarQASlider, tbDebug })
            {
                // Brought in front only after all controls are added, so the docked view never
                // covers any of them.
                c.BringToFront();
            }

            // The poll timer ticks fast; samples are taken on the pollMs schedule.
            TimerResolution.Begin();
            // pollMs is the sampling period; the 10 ms timer interval only decides how finely the
            // due time in nextPollMs is checked.
            pollMs = swPolyGraph.PollIntervalMs;
            tmrUSBPoll.Interval = 10;
            // The first sample is due immediately.
            nextPollMs = swPolyGraph.NowMs();
            Form1.myPolygraph.sampleIntervalMs = pollMs;
            Form1.myPolygraph.ResetStats();

            // Rendering and interaction run on their own ~30 fps timer.
            tmrRender = new System.Windows.Forms.Timer();
            // 33 ms gives about 30 repaints a second, whatever the sample rate.
            tmrRender.Interval = 33;
            tmrRender.Tick += new EventHandler(tmrRender_Tick);
            tmrRender.Start();

            pulseBeep = new USBPolygraph2.UI.PulseBeep();
            ResumeLayout(false);
        }

        /// <summary>
        /// The high bit (0x8000) of GetAsyncKeyState is set while the key is down. Any failure of
        /// the native call reads as "not held", which ends a stress hold.
        /// </summary>
        private static bool isKeyHeld(Keys key)
        {
            try
            {
                return (GetAsyncKeyState((int)key) & 0x8000) != 0;
            }
            catch
            {
                return false;
            }
        }

        // Up / Down pressed: give the stress target a kick in that direction
        // (from zero when reversing); holding the key is handled by updateStressHold.
        private void stressKey(int dir)
        {
            swPolyGraph poly = Form1.myPolygraph;
            // Key repeat while holding sends the same direction again; ignoring it leaves the
            // drift to updateStressHold instead of adding a new 0.08 kick on every repeat.
            if (stressHoldDir == dir) return;

            stressHoldDir = dir;
            stressHoldLastMs = swPolyGraph.NowMs();
            // Reversing direction first zeroes the target. With a target of 0.3 and Down pressed,
            // it goes to 0 and then to -0.08, not to 0.22.
            if (Math.Sign(poly.MovieBoostTarget) != dir)
                poly.SetStressTarget(0.0);
            poly.SetStressTarget(poly.MovieBoostTarget + 0.08 * dir);
        }

        // While the arrow key stays down the target keeps drifting; once it is
        // released (or review starts) the target drops back to zero.
        private void updateStressHold()
        {
            if (stressHoldDir == 0) return;

            swPolyGraph poly = Form1.myPolygraph;
            long now = swPolyGraph.NowMs();
            // Review or a released key ends the hold and snaps the target back to zero, so a hold
            // that began before review cannot keep pushing.
            if (bReview || !isKeyHeld(stressHoldDir > 0 ? Keys.Up : Keys.Down))
            {
                stressHoldDir = 0;
                poly.SetStressTarget(0.0);
                return;
            }

            // Elapsed time is clamped to 0..200 ms, so a stalled tick adds at most 0.45 × 0.2 =
            // 0.09 in one step; a normal 33 ms tick adds about 0.015 in the held direction.
            double dt = Math.Max(0L, Math.Min(200L, now - stressHoldLastMs)) / 1000.0;
            stressHoldLastMs = now;
            poly.SetStressTarget(poly.MovieBoostTarget + stressHoldDir * StressHoldRatePerSec * dt);
        }

        private void forceMaximized()
        {
            // Skipped in movie full screen, where the MDI frame owns the window size, and on a
            // disposed form.
            if (IsDisposed || bMovieFullScreen) return;

            try
            {
                // Finds the MDI client among the parent's controls; without one the bounds are
                // left unchanged.
                MdiClient client = null;
                if (MdiParent != null)
                {
                    foreach (Control c in MdiParent.Controls)
                    {
                        if (c is MdiClient) { client = (MdiClient)c; break; }
                    }
                }

                SuspendLayout();
                // Dropping to Normal, sizing to the MDI client (at least 400 × 300), then going
                // back to Maximized makes the form's normal bounds match the client area.
                WindowState = FormWindowState.Normal;
                if (client != null)
                {
                    Bounds = new Rectangle(0, 0,
                                           Math.Max(400, client.ClientSize.Width),
                                           Math.Max(300, client.ClientSize.Height));
                }
                WindowState = FormWindowState.Maximized;
                ResumeLayout(true);
            }
            catch (Exception ex)
            {
                // Failures are only logged; the layout and repaint below still run.
                swLog.Error("PolygraphForm.forceMaximized", ex);
            }

            LayoutControls();
            if (view != null) view.Invalidate();
        }

        // Beep along with the pulse while a live exam is running.
        private void updatePulseSound()
        {
            if (pulseBeep == null) return;

            swPolyGraph poly = Form1.myPolygraph;
            // Beeping is active only in a live, unpaused exam with at least one sample.
            bool active = !bReview && !bPaused && poly != null && poly.data.Count > 0;
            int bpm = 72;
            if (active)
            {
                int pulse = poly.data[poly.data.Count - 1].nPulse;
                // Readings below 40 or above 195 fall back to 72 bpm. A reading of 0 or 250 beeps
                // at 72, while a reading of 88 beeps at 88.
                bpm = (pulse < 40 || pulse > 195) ? 72 : pulse;
            }
            // Called on every render tick, even when inactive, so PulseBeep also learns when to
            // stay silent.
            pulseBeep.Update(bpm, active, swPolyGraph.NowMs());
        }

        private void tmrRender_Tick(object sender, EventArgs e)
        {
            if (!bFormInitted || view == null || IsDisposed) return;

            // The stress hold and pulse sound keep running while the window is minimized; only
            // layout and painting are skipped.
            updateStressHold();
            updatePulseSound();
            if (WindowState == FormWindowState.Minimized) return;

            LayoutControls();
            view.Invalidate();
            // Update paints right away instead of waiting for the message queue.
            view.Update();
        }

        /// <summary>
        /// Rounds each SkiaSharp float edge and size to whole pixels for WinForms bounds.
        /// </summary>
        private static Rectangle ToRect(SkiaSharp.SKRect r)
        {
            return new Rectangle((int)Math.Round(r.Left), (int)Math.Round(r.Top),
                                 (int)Math.Round(r.Width), (int)Math.Round(r.Height));
        }

        private static void Place(Control c, Rectangle r)
        {
            // Assigns only when the bounds differ, so the roughly 30 calls a second from the
            // render tick leave unchanged controls alone.
            if (c.Bounds != r) c.Bounds = r;
        }

        // Move the real controls over the boxes PolygraphView draws for them.
        private void LayoutControls()
        {
            // Nothing is placed while the view is under 10 px in either direction.
            if (view == null || view.Width < 10 || view.Height < 10) return;

            // ComputeLayout returns the same boxes the view paints, plus the scale factor K used
            // for every size below.
            USBPolygraph2.UI.PolygraphLayout layout = view.ComputeLayout(view.Width, view.Height);
            float k = layout.K;

            // Rebuild the fonts only when the scale has really changed.
            if (Math.Abs(k - lastFontScale) > 0.02f)
            {
                // After the first rebuild the buttons hold fonts made here, released once replaced.
                System.Drawing.Font oldPrompt = lastFontScale > 0 ? butLeft.Font : null, oldSide = lastFontScale > 0 ? butBodyLanguage.Font : null;
                lastFontScale = k;
                System.Drawing.Font promptFont = new System.Drawing.Font("Consolas", Math.Max(9f, 13f * k), FontStyle.Bold, GraphicsUnit.Point);
                System.Drawing.Font sideFont = new System.Drawing.Font("Consolas", Math.Max(8f, 10.5f * k), FontStyle.Bold, GraphicsUnit.Point);
                butLeft.Font = promptFont;
                butRight.Font = promptFont;
                butBodyLanguage.Font = sideFont;
                butBuzzer.Font = sideFont;
                butFacial.Font = sideFont;
                butPause.Font = sideFont;
                butEndSession.Font = sideFont;
                butSaveSession.Font = sideFont;
                butReport.Font = sideFont;
                butExit.Font = sideFont;
                if (oldPrompt != null) { oldPrompt.Dispose(); oldSide.Dispose(); }
            }

            // Prompt buttons: side by side, or one wide Back button on its own.
            Rectangle prompt = ToRect(layout.PromptButtons);
            // Example: a 400 px box at K = 1 gives gap 10 and half 195, so Left spans 0-195 and
            // Right 205-400 from the box's left edge.
            int gap = (int)(10f * k);
            int half = (prompt.Width - gap) / 2;
            if (butLeft.Visible && butRight.Visible)
            {
                Place(butLeft, new Rectangle(prompt.Left, prompt.Top, half, prompt.Height));
                Place(butRight, new Rectangle(prompt.Right - half, prompt.Top, half, prompt.Height));
            }
            else if (butLeft.Visible)
            {
                // A lone Back button is a half, plus the gap, plus a quarter, aligned right: 195 +
                // 10 + 97 = 302 px in the 400 px example.
                int wide = half + gap + half / 2;
                Place(butLeft, new Rectangle(prompt.Right - wide, prompt.Top, wide, prompt.Height));
            }

            // Side buttons: a column of up to five, shrunk to fit.
            Rectangle side = ToRect(layout.SideButtons);
            int btnH = (int)(48f * k);
            int spacing = (int)(8f * k);
            const int maxButtons = 5;
            // The column is sized for five buttons. If the box is shorter, each button shrinks
            // evenly but stays at least 24 px; for example, a 200 px box with 8 px spacing gives
            // (200 − 32) / 5 = 33 px.
            if (side.Height < btnH * maxButtons + spacing * (maxButtons - 1))
                btnH = Math.Max(24, (side.Height - spacing * (maxButtons - 1)) / maxButtons);

            bool movie = Form1.bMovieMode;
            // Visibility is worked out again on every call, so switching movie mode shows or hides
            // the marking buttons on the next render tick.
            if (!bReview)
            {
                butBodyLanguage.Visible = !movie;
                butBuzzer.Visible = !movie;
                butFacial.Visible = !movie;
                butEndSession.Visible = bOpenExam && !movie;
                butSaveSession.Visible = false;
                butReport.Visible = false;
                butExit.Visible = false;
            }
            else
            {
                butFacial.Visible = false;
                butEndSession.Visible = false;
                butSaveSession.Visible = true;
                butReport.Visible = true;
                butExit.Visible = true;
            }

            int step = btnH + spacing;
            // Review column, top to bottom: save, report, exit.
            if (bReview)
            {
                Place(butSaveSession, new Rectangle(side.Left, side.Top, side.Width, btnH));
                Place(butReport, new Rectangle(side.Left, side.Top + step, side.Width, btnH));
                Place(butExit, new Rectangle(side.Left, side.Top + step * 2, side.Width, btnH));
            }
            else
            {
                // Live column: body language, buzzer and facial fill slots 0-2 unless movie mode
                // is on; then comes pause, then End Session when it is visible.
                int slot = 0;
                if (!movie)
                {
                    Place(butBodyLanguage, new Rectangle(side.Left, side.Top, side.Width, btnH));
                    Place(butBuzzer, new Rectangle(side.Left, side.Top + step, side.Width, btnH));
                    Place(butFacial, new Rectangle(side.Left, side.Top + step * 2, side.Width, btnH));
                    slot = 3;
                }
                Place(butPause, new Rectangle(side.Left, side.Top + step * slot, side.Width, btnH));
                slot++;
                if (butEndSession.Visible)
                    Place(butEndSession, new Rectangle(side.Left, side.Top + step * slot, side.Width, btnH));
            }

            Rectangle slider = ToRect(layout.Slider);
            // The slider keeps at least 28 px of height even when the drawn box is thinner.
            Place(trackBarQASlider, new Rectangle(slider.Left, slider.Top, slider.Width, Math.Max(28, slider.Height)));

            // The debug box is anchored inside the graph box, 10 px in and 40 px down, at a fixed
            // 300 × 220.
            if (tbDebug.Visible)
            {
                Rectangle graph = ToRect(layout.Graph);
                Place(tbDebug, new Rectangle(graph.Left + 10, graph.Top + 40, 300, 220));
            }
        }

        public void setUILanguage()
        {
            int nLang = (int)Form1.localized.mLanguage;
            sPause = Form1.localized.Pause_Array[nLang];
            sContinue = Form1.localized.Continue_Array[nLang];
            sPolygraph_Connected = Form1.localized.PolyGraph_Connected_Array[nLang];
            sPolygraph_Not_Connected = Form1.localized.PolyGraph_Not_Connected_Array[nLang];
            sYes = Form1.localized.Yes_Array[nLang];
            sNo = Form1.localized.No_Array[nLang];
            sTruthful = Form1.localized.Truthful_Array[nLang];
            sLie = Form1.localized.Lie_Array[nLang];
            sUndetermined = Form1.localized.Undetermined_Array[nLang];
            strPulse = Form1.localized.Pulse_Array[nLang];
            strSkinGalv = Form1.localized.SkinGalv_Array[nLang];
            strBreath = Form1.localized.Breath_Array[nLang];
            sBadBody = Form1.localized.BadBody_Array[nLang];
            // Passing false leaves bPaused as it is while it re-syncs the polygraph flag, the
            // clock and the button texts.
            togglePause(false);
            updateSideButtonText();
        }

        private void updateSideButtonText()
        {
            // The body-language count always shows ("0x" at first), while the buzzer count appears
            // only once it is nonzero. The bracketed key is the one HandleExamKey maps to that
            // button.
            butBodyLanguage.Text = USBPolygraph2.UI.UiText.T("BODY_LANG") + "  " + nBadBodyCount + "x     [B]";
            butBuzzer.Text = USBPolygraph2.UI.UiText.T("BUZZER") +
                             (nBuzzerCount > 0 ? "  " + nBuzzerCount + "x" : "") + "     [X]";
            // butBuzzer above must already exist, so this method runs only after setupSpyScreen;
            // the other created buttons are checked.
            if (butFacial != null)
                butFacial.Text = USBPolygraph2.UI.UiText.T("FACIAL_ANALYSIS");
            butPause.Text = (bPaused ? USBPolygraph2.UI.UiText.T("RESUME_EXAM")
                                     : USBPolygraph2.UI.UiText.T("PAUSE_EXAM")) + "     [SPACE]";
            if (butEndSession != null)
                butEndSession.Text = USBPolygraph2.UI.UiText.T("END_SESSION") + "     [CTRL+E]";
            // The label switches to the saved wording once bSessionSaved is true, and switches
            // back when a report is opened on a session with no file path.
            if (butSaveSession != null)
                butSaveSession.Text = (bSessionSaved ? USBPolygraph2.UI.UiText.T("SAVED_SESSION")
                                                     : USBPolygraph2.UI.UiText.T("SAVE_SESSION")) + "     [CTRL+S]";
            if (butReport != null)
                butReport.Text = USBPolygraph2.UI.UiText.T("PDF_REPORT") + "     [CTRL+R]";
            if (butExit != null)
                butExit.Text = USBPolygraph2.UI.UiText.T("EXIT_TO_MENU");
        }

        private void startNewWizardFromExam()
        {
            Form1 mdiFrame = MdiParent as Form1;
            if (mdiFrame != null) mdiFrame.startExamWizard();
        }

        private void startOpenInterroFromExam()
        {
            Form1 mdiFrame = MdiParent as Form1;
            if (mdiFrame != null) mdiFrame.startOpenExam();
        }

        private void exitToHomeMenu()
        {
            // Inside the MDI frame, the frame handles the return home; a form without that parent
            // simply closes.
            Form1 mdiFrame = MdiParent as Form1;
            if (mdiFrame != null)
            {
                mdiFrame.exitExamToHome();
                return;
            }
            Close();
        }

        // Build the scripted exam: instructions, control questions (the user's
        // own, or five stock ones), baselines, exam questions, completion.
        private void initExam()
        {
            // Open interrogations have no script, so examData stays null.
            if (bOpenExam) return;

            if (examData == null)
            {
                examData = new swExamData(this, labelPrompt, 63, 90, butLeft, butRight);
                examData.AddInstructions();
                // AddUserControlQuestions returns how many questions it added; zero falls back to
                // five stock control questions.
                if (examData.AddUserControlQuestions(Form1.gameInfo.questionList) == 0)
                    examData.AddControlQuestions(swExamData.nNumControlQuestions);
                examData.AddCalculatingBaselines();
                examData.AddExamQuestions(Form1.gameInfo.questionList);
                examData.AddExamComplete();
                // Resets the shared data stream once the script is built.
                Form1.myPolygraph.StartNewPolygraphExam();
            }
        }

        private void pollPolygraph()
        {
            if (Form1.myPolygraph == null)
                return;

            // Demo mode adds a generated reading instead of talking to the device, and never
            // triggers the unplug pause.
            if (Form1.bDemoMode)
            {
                Form1.myPolygraph.AddDemoReading();
                toolStripStatusLabel1.Text = USBPolygraph2.UI.UiText.T("DEMO_MODE");
                return;
            }

            // Nothing is requested until the polygraph reports it has started; after that, every
            // poll updates the status text.
            if (Form1.myPolygraph.bStarted)
            {
                Form1.myPolygraph.RequestDataFromPolygraph();
                bool bConnected = Form1.myPolygraph.isUSBConnected();
                toolStripStatusLabel1.Text = (bConnected ? sPolygraph_Connected : sPolygraph_Not_Connected);
                // In review, the connection state no longer pauses anything.
                if (!bReview)
                    applyUnplugPause(bConnected);
            }
        }

        // Unplugging mid-exam turns all 64 channels into a constant and the
        // charts go flat.  Pause until the cord comes back.
        private void applyUnplugPause(bool connected)
        {
            // Walk-through: a connected poll sets bSeenConnected. An unplug during an unpaused
            // exam sets bAutoPausedByUnplug and pauses. The next connected poll clears the flag
            // and resumes. If the user had already paused when the cord went, nothing is flagged,
            // so reconnecting leaves that pause alone.
            if (connected)
            {
                bSeenConnected = true;
                if (bAutoPausedByUnplug)
                {
                    bAutoPausedByUnplug = false;    // it came back: resume
                    // If the user resumed by hand in the meantime, there is nothing to undo.
                    if (bPaused) setPaused(false);
                }
            }
            else if (bSeenConnected && !bPaused)
            {
                bAutoPausedByUnplug = true;
                setPaused(true);
            }
        }

        // Pause from anywhere without flipping manual pause over an auto one.
        private void setPaused(bool paused)
        {
            // Returns early when already in the requested state, so it never flips the pause.
            if (bPaused == paused) return;
            bPaused = paused;
            togglePause(false);     // syncs graph + clock + pause button text
        }

        // Mirror new samples into the captured-command text box while it is
        // open, so reading codes off the screen works after the fact.
        private void updateDebugBox()
        {
            var poly = Form1.myPolygraph;
            // Capture runs on the polygraph only while the box is visible, so hiding the box stops
            // collecting text.
            poly.bCaptureDebugText = tbDebug.Visible;
            if (poly.bCaptureDebugText && !string.IsNullOrEmpty(poly.lastPData))
            {
                tbDebug.AppendText(poly.lastPData);
                // Past 20000 characters, only the last 10000 are kept.
                if (tbDebug.TextLength > 20000)     // keep the box bounded
                    tbDebug.Text = tbDebug.Text.Substring(tbDebug.TextLength - 10000);
            }
        }

        // The poll timer ticks fast; a sample is taken every pollMs, and if the
        // timer fell more than one interval behind the schedule restarts from
        // now instead of catching up.  Rendering and user interaction run on
        // their own timer; this is data only.
        private void tmrUSBPoll_Tick(object sender, EventArgs e)
        {
            if (!bFormInitted || view == null) return;

            long now = swPolyGraph.NowMs();
            // Schedule example with pollMs 500 and the next sample due at 1000: a tick at 1003
            // samples and sets the due time to 1500; a tick at 1700 (200 ms late) samples and sets
            // 2000. If the first tick came at 1600 instead (600 ms late), the due time becomes
            // 2100, dropping the missed slot.
            if (now < nextPollMs) return;
            if (now - nextPollMs > pollMs)
                nextPollMs = now + pollMs;
            else
                nextPollMs += pollMs;

            try
            {
                // Open interrogation: with no script to advance, only the sample, the debug text
                // and the view tick run, and the view is never told that analysis is running.
                if (bOpenExam)
                {
                    pollPolygraph();
                    updateDebugBox();
                    view.OnPollTick(false);
                    return;
                }

                pollPolygraph();
                // Script time advances by the nominal interval, not the measured one, and the
                // paused flag is passed along with it.
                examData.Update(pollMs / 1000f, bPaused);
                // A script that reaches its end switches to review on the same tick; the bReview
                // check stops it from entering review twice.
                if (examData.bTestComplete && !bReview)
                    enterReview();
                updateDebugBox();
                swExamDatum current = examData.CurrentDatum;
                // The view is told analysis is running only while the current item is an exam
                // question, not a control question.
                view.OnPollTick(examData.IsAnalyzing && current != null &&
                                current.qType == swExamDatum.QType.Q_EXAM);
            }
            catch (Exception ex)
            {
                // Any failure inside a tick goes to Form1's handler, and the timer keeps running.
                Form1.HandleException("Polygraph.cs:tmrUSBPoll_Tick", ex);
            }
        }

        // Exam over: hide the live controls and let the slider scroll the record.
        private void enterReview()
        {
            bReview = true;
            examClock.Stop();
            butBodyLanguage.Visible = false;
            butBuzzer.Visible = false;
            butFacial.Visible = false;
            butPause.Visible = false;
            // Closing the facial window is best effort; any exception is ignored.
            try { USBPolygraph2.UI.FaceVisionForm.CloseWindow(); } catch { }

            // The slider covers every sample and starts at the last one; with no data the range is
            // 0..0. LargeChange is a twentieth of the range, at least 1, so 1000 samples give
            // steps of 999 / 20 = 49.
            int last = Form1.myPolygraph.data.Count - 1;
            if (last < 0) last = 0;
            trackBarQASlider.Maximum = last;
            trackBarQASlider.Minimum = 0;
            trackBarQASlider.Value = last;
            trackBarQASlider.SmallChange = 1;
            trackBarQASlider.LargeChange = Math.Max(1, last / 20);

            Form1.myPolygraph.TestComplete();
            if (examData != null) examData.hidePromptButtons();

            trackBarQASlider.Visible = true;
            // With focus on the slider, arrow keys move through the record, since HandleExamKey
            // ignores plain arrows in review.
            trackBarQASlider.Focus();
            updateSideButtonText();
            LayoutControls();
            // Shows the question at the last sample right away.
            updateReview();
        }

        private void endSession()
        {
            // Only an open interrogation that is still live can be ended this way; a scripted exam
            // ends when its script completes.
            if (!bOpenExam || bReview) return;

            if (MessageBox.Show(this,
                    USBPolygraph2.UI.UiText.T("END_SESSION_CONFIRM"),
                    USBPolygraph2.UI.UiText.T("END_SESSION"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // Full screen and the movie menu flag are cleared before review starts.
            if (bMovieFullScreen) setMovieFullScreen(false);
            ShowMovieMenu = false;
            labelPrompt.Text = USBPolygraph2.UI.UiText.T("SESSION_ENDED");
            enterReview();
        }

        private void saveSession()
        {
            // Nothing is saved when there are no samples.
            if (Form1.myPolygraph == null || Form1.myPolygraph.data.Count == 0) return;

            if (bMovieFullScreen) setMovieFullScreen(false);
            // The button changes to "saved" only when PromptAndSave returns true; otherwise the
            // saved state stays as it was.
            if (USBPolygraph2.UI.SessionFile.PromptAndSave(this, CurrentSession()))
            {
                bSessionSaved = true;
                updateSideButtonText();
            }
        }

        // The loaded session, or one built once from this live exam.
        public USBPolygraph2.UI.SessionData CurrentSession()
        {
            if (LoadedSession != null) return LoadedSession;
            // Built on the first call only; later calls, including those from save and report,
            // return the same object.
            if (currentSession == null)
                currentSession = USBPolygraph2.UI.SessionData.FromForm(this);
            return currentSession;
        }

        private void openReport()
        {
            // Reports are available only in review.
            if (!bReview) return;

            if (bMovieFullScreen) setMovieFullScreen(false);
            USBPolygraph2.UI.SessionData session = CurrentSession();
            using (var report = new USBPolygraph2.UI.ReportForm(session))
            {
                report.ShowDialog(this);
            }
            // After the dialog, a session that still has no file path is marked unsaved again, so
            // closing still offers to save it.
            if (session.FilePath == null)
            {
                bSessionSaved = false;
                updateSideButtonText();
            }
        }

        // Offer to save a finished, unsaved exam before the window goes.
        private void PolygraphForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // No question is asked for a live exam, a saved session, or a session with no samples.
            if (!bReview || bSessionSaved || Form1.myPolygraph == null || Form1.myPolygraph.data.Count == 0)
                return;

            if (MessageBox.Show(this,
                    USBPolygraph2.UI.UiText.T("CLOSE_UNSAVED"),
                    USBPolygraph2.UI.UiText.T("SAVE_SESSION"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The close goes ahead whether the save succeeds or is cancelled; e.Cancel is
                // never set.
                saveSession();
            }
        }

        // Show the question and result at the slider position.
        private void updateReview()
        {
            Form1.myPolygraph.nCountToView = trackBarQASlider.Value;
            // FindDatumIndex maps the sample index to a question. Open interrogations have no
            // examData, so ReviewDatum becomes null and the prompt and result stay as they were.
            swExamDatum datum = examData != null ? examData.FindDatumIndex(trackBarQASlider.Value) : null;
            reviewDatum = datum;
            if (datum == null) return;

            string answer = datum.bResponse ? sYes : sNo;
            string text = datum.sQuestion;
            // Only control and exam questions get the answer added, as in "Question (Yes)"; other
            // items show their text alone.
            if (datum.qType == swExamDatum.QType.Q_CONTROL || datum.qType == swExamDatum.QType.Q_EXAM)
                text = text + " (" + answer + ")";
            if (examData != null) examData.SetPromptText(text);

            // TRUTH, LIE and UNKNOWN use the localized words; NONE or any other value clears the
            // result.
            switch (datum.QuestionResult)
            {
                case swExamDatum.TRUTHLIE.TRUTH:
                    labelResult.Text = sTruthful;
                    break;
                case swExamDatum.TRUTHLIE.LIE:
                    labelResult.Text = sLie;
                    break;
                case swExamDatum.TRUTHLIE.UNKNOWN:
                    labelResult.Text = sUndetermined;
                    break;
                default:
                    labelResult.Text = "";
                    break;
            }
        }

        //===================================================================
        // Spy Movie mode: the MDI frame hides its own chrome so
        // the finished movie fills the screen; Esc brings the regular layout
        // back.

        // Ctrl+Shift+H: show/hide the captured USB command text.  The box is
        // ours to place; re-layout once shown so it sits inside the chart panel.
        public void ToggleDebugText()
        {
            if (tbDebug == null) return;
            tbDebug.Visible = !tbDebug.Visible;
            if (tbDebug.Visible)
            {
                tbDebug.BringToFront();
                LayoutControls();
            }
        }

        // Exam keys are offered here first, before the MDI frame's own
        // shortcuts get a chance to swallow them.
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks the key as handled, so neither the focused control nor the base
            // handling sees it.
            if (HandleExamKey(keyData))
                return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // Exam hotkeys.  Public so other windows can forward keys to the exam.
        public bool HandleExamKey(Keys keyData)
        {
            // Keys are matched as exact combinations, so Keys.B matches only an unmodified B and
            // Shift+B falls through. Cases that break instead of returning end at false, leaving
            // the key to normal processing.
            switch (keyData)
            {
                case Keys.Escape:
                    if (bMovieFullScreen) { setMovieFullScreen(false); return true; }
                    break;
                case Keys.Space:
                    // Space, B, X and the plain arrows act only in a live exam; in review they
                    // pass on to the focused control.
                    if (!bReview) { togglePause(true); return true; }
                    break;
                case Keys.B:
                    if (!bReview) { butBodyLanguage_Click(this, EventArgs.Empty); return true; }
                    break;
                case Keys.X:
                    if (!bReview) { butBuzzer_Click(this, EventArgs.Empty); return true; }
                    break;
                case Keys.E | Keys.Control:
                    if (bOpenExam && !bReview) { endSession(); return true; }
                    break;
                case Keys.S | Keys.Control:
                    if (bReview) { saveSession(); return true; }
                    break;
                case Keys.D | Keys.Shift | Keys.Control:    // capital D = Shift+D
                    ShowDiagnostics = !ShowDiagnostics;
                    return true;
                case Keys.H | Keys.Shift | Keys.Control:    // capital H = Shift+H
                    tbDebug.Visible = !tbDebug.Visible;
                    if (tbDebug.Visible) { tbDebug.BringToFront(); LayoutControls(); }
                    return true;
                // Ctrl+M: the first press enters Spy Movie mode full screen
                // with the menu shown; after that it shows and
                // hides the menu.
                case Keys.M | Keys.Control:
                    if (!Form1.bMovieMode)
                    {
                        Form1.bMovieMode = true;
                        if (!bMovieFullScreen) setMovieFullScreen(true);
                        ShowMovieMenu = true;
                    }
                    else
                    {
                        ShowMovieMenu = !ShowMovieMenu;
                    }
                    return true;
                // Plain arrows start a stress hold; updateStressHold then notices the release
                // through isKeyHeld.
                case Keys.Up:
                    if (!bReview) { stressKey(+1); return true; }
                    break;
                case Keys.Down:
                    if (!bReview) { stressKey(-1); return true; }
                    break;
                // Ctrl+arrows change the sample rate in any state, review included.
                case Keys.Up | Keys.Control:
                    changePollRate(+1);
                    return true;
                case Keys.Down | Keys.Control:
                    changePollRate(-1);
                    return true;
            }
            return false;
        }

        // Ctrl+Up / Ctrl+Down — step the USB sample interval.
        private void changePollRate(int dir)
        {
            // StepPollRate picks the new interval from the direction; this form, the schedule and
            // the polygraph then follow it.
            int ms = swPolyGraph.StepPollRate(dir);
            pollMs = ms;
            // The next sample is due immediately at the new rate.
            nextPollMs = swPolyGraph.NowMs();
            Form1.myPolygraph.sampleIntervalMs = ms;    // keep RC / notch constants honest
            Form1.myPolygraph.ResetStats();

            // The toast shows samples per second using integer division: 250 ms shows 4 / SEC and
            // 300 ms shows 3 / SEC.
            view.ShowToast("POLL RATE  " + (1000 / ms) + " / SEC  (" + ms + " ms)");
            swLog.Info("Poll rate changed to " + ms + " ms");
        }

        // The MDI frame does the actual full-screen switch.
        private void setMovieFullScreen(bool on)
        {
            // Without a Form1 MDI parent, nothing changes and bMovieFullScreen keeps its value.
            if (MdiParent is Form1 mdiFrame)
            {
                bMovieFullScreen = on;
                mdiFrame.SetMovieFullScreen(on);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Designer timer: setupSpyScreen lowers its 500 ms interval to 10 ms, and the file
        /// constructor disables it.
        /// </summary>
        private System.Windows.Forms.Timer tmrUSBPoll;
        private System.Windows.Forms.StatusStrip statusStrip;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripPulse;
        private System.Windows.Forms.ToolStripStatusLabel toolStripBreath;
        private System.Windows.Forms.ToolStripStatusLabel toolStripSkin;
        private System.Windows.Forms.Label labelPrompt;
        private System.Windows.Forms.Button butLeft;
        private System.Windows.Forms.Button butRight;
        /// <summary>
        /// Review slider; enterReview sets its range and makes it visible.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBarQASlider;
        private System.Windows.Forms.Label labelResult;
        private System.Windows.Forms.Button butBodyLanguage;
        private System.Windows.Forms.Button butPause;
        private System.Windows.Forms.TextBox tbDebug;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PolygraphForm));
            this.tmrUSBPoll = new System.Windows.Forms.Timer(this.components);
            this.statusStrip = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripPulse = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripSkin = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripBreath = new System.Windows.Forms.ToolStripStatusLabel();
            this.labelPrompt = new System.Windows.Forms.Label();
            this.butLeft = new System.Windows.Forms.Button();
            this.butRight = new System.Windows.Forms.Button();
            this.trackBarQASlider = new System.Windows.Forms.TrackBar();
            this.labelResult = new System.Windows.Forms.Label();
            this.butBodyLanguage = new System.Windows.Forms.Button();
            this.butPause = new System.Windows.Forms.Button();
            this.tbDebug = new System.Windows.Forms.TextBox();
            this.statusStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarQASlider)).BeginInit();
            this.SuspendLayout();
            // 
            // tmrUSBPoll
            // 
            this.tmrUSBPoll.Enabled = true;
            this.tmrUSBPoll.Interval = 500;
            this.tmrUSBPoll.Tick += new System.EventHandler(this.tmrUSBPoll_Tick);
            // 
            // statusStrip
            // 
            this.statusStrip.BackColor = System.Drawing.SystemColors.ActiveBorder;
            this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripPulse,
            this.toolStripSkin,
            this.toolStripBreath});
            this.statusStrip.Location = new System.Drawing.Point(0, 471);
            this.statusStrip.Name = "statusStrip";
            this.statusStrip.Size = new System.Drawing.Size(610, 22);
            this.statusStrip.TabIndex = 0;
            this.statusStrip.ItemClicked += new System.Windows.Forms.ToolStripItemClickedEventHandler(this.statusStrip_ItemClicked);
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(0, 17);
            // 
            // toolStripPulse
            // 
            this.toolStripPulse.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStripPulse.ForeColor = System.Drawing.Color.Red;
            this.toolStripPulse.Name = "toolStripPulse";
            this.toolStripPulse.Size = new System.Drawing.Size(42, 17);
            this.toolStripPulse.Text = "Pulse";
            // 
            // toolStripSkin
            // 
            this.toolStripSkin.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStripSkin.ForeColor = System.Drawing.Color.Green;
            this.toolStripSkin.Name = "toolStripSkin";
            this.toolStripSkin.Size = new System.Drawing.Size(0, 17);
            // 
            // toolStripBreath
            // 
            this.toolStripBreath.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStripBreath.ForeColor = System.Drawing.Color.Blue;
            this.toolStripBreath.Name = "toolStripBreath";
            this.toolStripBreath.Size = new System.Drawing.Size(154, 17);
            this.toolStripBreath.Text = "toolStripStatusLabel2";
            // 
            // labelPrompt
            // 
            this.labelPrompt.AutoSize = true;
            this.labelPrompt.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelPrompt.ForeColor = System.Drawing.Color.White;
            this.labelPrompt.Location = new System.Drawing.Point(147, 37);
            this.labelPrompt.Name = "labelPrompt";
            this.labelPrompt.Size = new System.Drawing.Size(0, 15);
            this.labelPrompt.TabIndex = 1;
            // 
            // butLeft
            // 
            this.butLeft.BackColor = System.Drawing.SystemColors.Control;
            this.butLeft.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butLeft.Location = new System.Drawing.Point(66, 94);
            this.butLeft.Name = "butLeft";
            this.butLeft.Size = new System.Drawing.Size(66, 23);
            this.butLeft.TabIndex = 2;
            this.butLeft.UseVisualStyleBackColor = false;
            this.butLeft.Visible = false;
            this.butLeft.Click += new System.EventHandler(this.butLeft_Click);
            // 
            // butRight
            // 
            this.butRight.BackColor = System.Drawing.SystemColors.Control;
            this.butRight.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butRight.Location = new System.Drawing.Point(228, 94);
            this.butRight.Name = "butRight";
            this.butRight.Size = new System.Drawing.Size(66, 23);
            this.butRight.TabIndex = 3;
            this.butRight.UseVisualStyleBackColor = false;
            this.butRight.Visible = false;
            this.butRight.Click += new System.EventHandler(this.butRight_Click);
            // 
            // trackBarQASlider
            // 
            this.trackBarQASlider.BackColor = System.Drawing.SystemColors.Control;
            this.trackBarQASlider.Location = new System.Drawing.Point(46, 253);
            this.trackBarQASlider.Name = "trackBarQASlider";
            this.trackBarQASlider.Size = new System.Drawing.Size(349, 45);
            this.trackBarQASlider.TabIndex = 4;
            this.trackBarQASlider.Visible = false;
            this.trackBarQASlider.Scroll += new System.EventHandler(this.trackBarQASlider_Scroll);
            // 
            // labelResult
            // 
            this.labelResult.AutoSize = true;
            this.labelResult.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelResult.ForeColor = System.Drawing.Color.Yellow;
            this.labelResult.Location = new System.Drawing.Point(147, 9);
            this.labelResult.Name = "labelResult";
            this.labelResult.Size = new System.Drawing.Size(86, 19);
            this.labelResult.TabIndex = 5;
            this.labelResult.Text = "labelResult";
            this.labelResult.UseCompatibleTextRendering = true;
            this.labelResult.Visible = false;
            // 
            // butBodyLanguage
            // 
            this.butBodyLanguage.BackColor = System.Drawing.SystemColors.Control;
            this.butBodyLanguage.FlatAppearance.BorderColor = System.Drawing.Color.Red;
            this.butBodyLanguage.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(128)))), ((int)(((byte)(128)))), ((int)(((byte)(255)))));
            this.butBodyLanguage.Font = new System.Drawing.Font("Courier New", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butBodyLanguage.Location = new System.Drawing.Point(76, 304);
            this.butBodyLanguage.Name = "butBodyLanguage";
            this.butBodyLanguage.Size = new System.Drawing.Size(283, 23);
            this.butBodyLanguage.TabIndex = 6;
            this.butBodyLanguage.Text = "Bad Body Language Observed";
            this.butBodyLanguage.UseVisualStyleBackColor = false;
            this.butBodyLanguage.Click += new System.EventHandler(this.butBodyLanguage_Click);
            // 
            // butPause
            // 
            this.butPause.BackColor = System.Drawing.SystemColors.Control;
            this.butPause.Font = new System.Drawing.Font("Courier New", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.butPause.Location = new System.Drawing.Point(12, 9);
            this.butPause.Name = "butPause";
            this.butPause.Size = new System.Drawing.Size(75, 25);
            this.butPause.TabIndex = 7;
            this.butPause.Text = "Pause";
            this.butPause.UseVisualStyleBackColor = false;
            this.butPause.Click += new System.EventHandler(this.butPause_Click);
            // 
            // tbDebug
            // 
            this.tbDebug.Location = new System.Drawing.Point(340, 253);
            this.tbDebug.Multiline = true;
            this.tbDebug.Name = "tbDebug";
            this.tbDebug.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbDebug.Size = new System.Drawing.Size(258, 155);
            this.tbDebug.TabIndex = 8;
            this.tbDebug.Visible = false;
            // 
            // PolygraphForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(610, 493);
            this.Controls.Add(this.tbDebug);
            this.Controls.Add(this.butPause);
            this.Controls.Add(this.butBodyLanguage);
            this.Controls.Add(this.labelResult);
            this.Controls.Add(this.trackBarQASlider);
            this.Controls.Add(this.butRight);
            this.Controls.Add(this.butLeft);
            this.Controls.Add(this.labelPrompt);
            this.Controls.Add(this.statusStrip);
            this.DoubleBuffered = true;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "PolygraphForm";
            this.Text = "Polygraph";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.PolygraphForm_FormClosed);
            this.SizeChanged += new System.EventHandler(this.PolygraphForm_SizeChanged);
            this.statusStrip.ResumeLayout(false);
            this.statusStrip.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarQASlider)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private void PolygraphForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            try { USBPolygraph2.UI.FaceVisionForm.CloseWindow(); } catch { }
            if (tmrRender != null) tmrRender.Stop();
            if (pulseBeep != null) pulseBeep.Dispose();
            // Demo mode ends when this window closes.
            Form1.bDemoMode = false;
            tmrUSBPoll.Enabled = false;
            // Pairs with TimerResolution.Begin in setupSpyScreen.
            TimerResolution.End();
            // Stops any tick that was already queued from acting after the close.
            bFormInitted = false;
            if (bMovieFullScreen) setMovieFullScreen(false);
            // Puts back the device index a loaded session replaced.
            if (savedDeviceIndex >= 0) Form1.myPolygraph.nDeviceConnectedIndex = savedDeviceIndex;
            Form1.myPolygraph.bCaptureDebugText = false;
            Form1.myPolygraph.Close();
            // bPolygraphFormClosed is set last because other operations depend on it, so the
            // polygraph is already closed and every setting restored before it reads true.
            Form1.bPolygraphFormClosed = true;  // Putting this last, as other operations are gated on it
        }

        private void statusStrip_ItemClicked(object sender, ToolStripItemClickedEventArgs e)
        {

        }

        private void PolygraphForm_SizeChanged(object sender, EventArgs e)
        {
            if (bFormInitted)
                LayoutControls();                       // buttons follow the window
        }

        private void butLeft_Click(object sender, EventArgs e)
        {
            // The prompt buttons do nothing while paused or when there is no script.
            if (bPaused || examData == null) return;
            // true reports the left button and false the right.
            examData.ButtonClicked(true);
        }

        private void butRight_Click(object sender, EventArgs e)
        {
            if (bPaused || examData == null) return;
            examData.ButtonClicked(false);
        }

        private void trackBarQASlider_Scroll(object sender, EventArgs e)
        {
            updateReview();
        }

        // The question the examiner is on right now, or -1 when there is none
        // (open interrogation, or past the end of the list).
        private int currentQuestionIndex()
        {
            if (examData == null || examData.QData == null) return -1;
            int i = examData.nCurExamDatum;
            // nCurExamDatum can run past the list; with 12 items, an index of 12 returns -1.
            return (i >= 0 && i < examData.QData.Count) ? i : -1;
        }

        private void butBodyLanguage_Click(object sender, EventArgs e)
        {
            if (bPaused || bReview) return;
            int qdatum = currentQuestionIndex();
            // If there is a current question, its flag is set. The event is recorded either way,
            // with -1 when there is no question.
            if (qdatum >= 0) examData.QData[qdatum].bBadBodyLanguage = true;
            Form1.myPolygraph.AddEvent(swExamEventType.BadBodyLanguage, qdatum);
            // Raises the drawn stress by 14; the buzzer raises it by 18.
            view.BumpStress(14);
            nBadBodyCount++;
            // Wraps after 99, so the 100th mark shows 0x.
            if (nBadBodyCount > 99) nBadBodyCount = 0;
            updateSideButtonText();
        }

        // Open the facial analysis window; needs the polygraph and a webcam.
        private void openFacialAnalysis()
        {
            // The device must be connected first, then a webcam is checked for; either failure
            // shows a message and returns without opening the window.
            if (!Form1.myPolygraph.isUSBConnected())
            {
                MessageBox.Show(this,
                    USBPolygraph2.UI.UiText.T("CONNECT_POLY_FOR_FACIAL"),
                    USBPolygraph2.UI.UiText.T("FACE_DETECTOR"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!USBPolygraph2.UI.FaceVisionForm.WebcamLikelyPresent())
            {
                MessageBox.Show(this,
                    USBPolygraph2.UI.UiText.T("CONNECT_WEBCAM"),
                    USBPolygraph2.UI.UiText.T("FACIAL_ANALYSIS_FILE"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            USBPolygraph2.UI.FaceVisionForm.ShowWindow(this);
        }

        private void butBuzzer_Click(object sender, EventArgs e)
        {
            if (bPaused || bReview) return;
            // The buzzer sound plays before the event is recorded.
            USBPolygraph2.UI.BuzzerSound.Play();
            int qdatum = currentQuestionIndex();
            if (qdatum >= 0) examData.QData[qdatum].bBuzzer = true;
            Form1.myPolygraph.AddEvent(swExamEventType.Buzzer, qdatum);
            view.BumpStress(18);
            nBuzzerCount++;
            if (nBuzzerCount > 99) nBuzzerCount = 0;
            updateSideButtonText();
        }

        private void togglePause(bool toggle)
        {
            // With toggle false this only re-syncs: the polygraph's bPause, the clock and the
            // button text follow the current bPaused.
            if (toggle) bPaused = !bPaused;

            Form1.myPolygraph.bPause = bPaused;
            // In review the clock stays stopped. Before init it is never started, so the
            // setUILanguage call in the constructor cannot start it early.
            if (!bReview)
            {
                if (bPaused) examClock.Stop(); else if (bFormInitted) examClock.Start();
            }
            updateSideButtonText();
        }

        private void butPause_Click(object sender, EventArgs e)
        {
            // Pause has no effect once the exam is in review.
            if (bReview) return;
            togglePause(true);
        }

        // Ctrl+Shift+D also toggles the diagnostics overlay (see HandleExamKey).
        public void ToggleDiagnostics()
        {
            ShowDiagnostics = !ShowDiagnostics;
        }
    }
}
