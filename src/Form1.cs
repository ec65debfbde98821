/*
 * The program's main window: an MDI frame that owns the shared polygraph, language, exam info and
 * random source, shows the startup menu and starts what the examiner picks in it. The Tools menu
 * opens the diagnostic windows and the company profile.
 */
using System;
using System.Windows.Forms;
using Pelrerio.Libs;
using USBPolygraph2.UI;

namespace USBPolygraph2
{
    /// <summary>
    /// The static fields are shared by the whole program: pages and forms read and write them
    /// directly, e.g. CaseInfo fills gameInfo and ControlQuestions draws from rand.
    /// </summary>
    public class Form1 : Form
    {
        public static swPolyGraph myPolygraph;
        public static swLocalization localized = new swLocalization();
        public static GameInfo gameInfo = new GameInfo();
        public static Random rand = new Random();
        /// <summary>
        /// Only bPolygraphFormClosed starts true; the other flags start false.
        /// </summary>
        public static bool bMovieMode, bPolygraphFormClosed = true, AdminUnlocked, bDemoMode, bDemoScreen, bAttractMode;
        public static AssemblyInfo gAssemblyInfo = new AssemblyInfo();

        public class AssemblyInfo
        {
            /// <summary>
            /// Worked out once, when gAssemblyInfo is created.
            /// </summary>
            public string sFileVersion = typeof(Form1).Assembly.GetName().Version.ToString();
        }

        private readonly MenuStrip menu = new MenuStrip();

        public Form1()
        {
            Text = "USB Polygraph";
            IsMdiContainer = true;
            WindowState = FormWindowState.Maximized;
            Size = new System.Drawing.Size(1280, 800);
            ToolStripMenuItem tools = new ToolStripMenuItem("Tools");
            tools.DropDownItems.Add("HID Tester", null, delegate { HidTesterForm.ShowWindow(this); });
            tools.DropDownItems.Add("HID Recorder", null, delegate { HidRecorderForm.ShowWindow(this); });
            tools.DropDownItems.Add("Pulse Tuner", null, delegate { PulseTuneForm.ShowTuner(this); });
            tools.DropDownItems.Add(UiText.T("RPT_PROFILE_MENU"), null, delegate { CompanyProfileForm.Open(this); });
            menu.Items.Add(tools);
            MainMenuStrip = menu;
            Controls.Add(menu);

            // The polygraph object exists from the constructor on, but Init waits for Load, when
            // the window handle exists; WndProc still checks for null and bStarted before passing
            // messages on.
            myPolygraph = new swPolyGraph();
            Load += delegate
            {
                myPolygraph.Init(Handle);
                PolyStats.Event(PolyStats.EV_APP_OPEN);
            };
            // BeginInvoke posts the modal menu to run after Shown returns, so the frame is on
            // screen first.
            Shown += delegate { BeginInvoke(new MethodInvoker(showStartMenu)); };
        }

        private void showStartMenu()
        {
            StartupMenuForm.Option choice;
            using (StartupMenuForm start = new StartupMenuForm())
            {
                // Only Picked sets OK; any other way of closing the menu returns and leaves an
                // empty frame.
                start.Picked = delegate { start.DialogResult = DialogResult.OK; };
                if (start.ShowDialog(this) != DialogResult.OK) return;
                choice = start.Choice;
            }
            switch (choice)
            {
                case StartupMenuForm.Option.Tutorial:
                    // bDemoMode is set before the exam form is built and is not cleared anywhere
                    // in this file.
                    bDemoMode = true;
                    startOpenExam();
                    TutorialForm.ShowTutorial(this);
                    break;
                case StartupMenuForm.Option.ExamWizard:
                    startExamWizard();
                    break;
                case StartupMenuForm.Option.OpenInterro:
                    startOpenExam();
                    break;
                case StartupMenuForm.Option.OpenSaved:
                    SessionData session = SessionFile.PromptAndOpen(this);
                    // A cancelled or failed open calls showStartMenu again, so the menu comes
                    // back.
                    if (session == null) showStartMenu();
                    else WizardSkin.ShowChild(this, new PolygraphForm(session));
                    break;
            }
        }

        /// <summary>
        /// Every start path calls this first, so a new exam or menu never runs beside an old child.
        /// </summary>
        private void closeChildren()
        {
            foreach (Form f in MdiChildren) f.Close();
        }

        public void startExamWizard()
        {
            closeChildren();
            PolyStats.Event(PolyStats.EV_WIZARD);
            WizardSkin.ShowChild(this, new CaseInfo());
        }

        public void startOpenExam()
        {
            closeChildren();
            PolyStats.Event(PolyStats.EV_INTERROGATION);
            WizardSkin.ShowChild(this, new PolygraphForm(true));
        }

        public void exitExamToHome()
        {
            closeChildren();
            showStartMenu();
        }

        /// <summary>Hides the frame's menu and border so the exam fills the screen, or brings them back.</summary>
        public void SetMovieFullScreen(bool on)
        {
            menu.Visible = !on;
            FormBorderStyle = on ? FormBorderStyle.None : FormBorderStyle.Sizable;
            // Passing through Normal makes the window take its maximized bounds again for the new
            // border style.
            WindowState = FormWindowState.Normal;
            WindowState = FormWindowState.Maximized;
        }

        protected override void WndProc(ref Message m)
        {
            // WM_DEVICECHANGE: the polygraph may have been plugged in or out.
            if (m.Msg == 0x0219 && myPolygraph != null && myPolygraph.bStarted) myPolygraph.OnDeviceChange(m);
            base.WndProc(ref m);
        }

        public static void LaunchWebSitePage(string page)
        {
            // Site has no trailing slash, so "help" becomes Site + "/help".
            ReportAccount.OpenInBrowser(ReportAccount.Site + "/" + page);
        }

        public static void HandleException(string where, Exception ex)
        {
            // Only logs; the exception is not rethrown or shown.
            swLog.Error(where, ex);
        }
    }
}
