/*
 * Runs an end-of-session report dialog over a session object: a question list, an editor for the
 * selected question's result override and notes, an overall conclusion, final notes and account
 * controls. Edits stay in the controls until commit copies them into the session. A text signature
 * of the session, taken when the form opens and after each save, shows whether anything changed.
 * Making a PDF commits the edits, checks the online account, and uses the issued flag, the
 * signature and the edit count to decide whether a credit is needed. It then writes the file and
 * saves the session. ChoiceForm supplies the multi-button prompts used along that path.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// End-of-test screen: examiner notes + a PDF report the client saves for the
    /// subject's file. Paid reports use a credit from the web account; without one
    /// a sample report can be opened instead.
    /// </summary>
    public class ReportForm : Form
    {
        /// <summary>
        /// The session being reported on; every edit is written back into this same object, which
        /// saveNotesToFile then writes to the session's file.
        /// </summary>
        private readonly SessionData s;
        private ListBox lbQ;
        private Label lblQuestion, lblStatus;
        private TextBox tbNotes, tbFinal, tbSubject, tbCase, tbExaminer;
        private CheckBox cbControl, cbLines;
        private ComboBox cbOverall, cbQResult;
        /// <summary>
        /// True while selectQuestion refills the result box, so the box's change handler does not
        /// record that programmatic selection as an examiner override.
        /// </summary>
        private bool settingQ = false;
        private LinkLabel lnkSign;
        private bool alreadyCharged = false;
        /// <summary>
        /// Signature at open or at the last successful save; comparing it with a fresh signature
        /// finds unsaved edits and decides whether a new report costs a credit.
        /// </summary>
        private string savedSig = "";

        public ReportForm(SessionData session)
        {
            s = session;
            DlgKit.Prepare(this, UiText.T("RPT_CREATE_TITLE"), 1000, 760);

            // With no questions, the question list, result editors and overall box are never built
            // and stay null; commit and the layout below allow for that.
            bool gradable = s.Questions.Count > 0;

            Label head = new Label { Location = new Point(20, 14), Size = new Size(960, 22),
                                     Font = new Font("Consolas", 11f, FontStyle.Bold) };
            head.Text = "PDF REPORT  //  " + (s.OpenInterrogation
                ? UiText.T("OPEN_EXAM_FILE").ToUpperInvariant()
                : (s.Subject + "  -  " + s.Case).ToUpperInvariant());
            Controls.Add(head);

            tbSubject  = DlgKit.Box(this, UiText.T("RPT_SUBJECT"), s.Subject, 20, 46, 270);
            tbCase     = DlgKit.Box(this, UiText.T("RPT_CASE"), s.Case, 305, 46, 270);
            // The examiner name comes from the session when it has one, otherwise from the current
            // profile.
            tbExaminer = DlgKit.Box(this, UiText.T("RPT_EXAMINER"),
                                    s.ExaminerName.Length > 0 ? s.ExaminerName : ReportProfile.Current.ExaminerName, 590, 46, 290);

            int after;
            if (gradable)
            {
                DlgKit.Caption(this, UiText.T("RPT_QUESTIONS"), 20, 100, 320);
                lbQ = new ListBox { Location = new Point(20, 118), Size = new Size(320, 400),
                                    DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 26, IntegralHeight = false };
                foreach (SessionQuestion q in s.Questions) lbQ.Items.Add(q);
                lbQ.DrawItem += drawQuestion;
                lbQ.SelectedIndexChanged += (a, b) => selectQuestion(lbQ.SelectedIndex);
                Controls.Add(lbQ);

                lblQuestion = new Label { Location = new Point(356, 100), Size = new Size(624, 36),
                                          Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
                Controls.Add(lblQuestion);

                DlgKit.Caption(this, "COMPUTER RESULT  (EXAMINER MAY CHANGE)", 356, 142, 524);
                cbQResult = new ComboBox { Location = new Point(356, 160), Width = 460, DropDownStyle = ComboBoxStyle.DropDownList };
                cbQResult.Items.Add("NO DECEPTION INDICATED (TRUTHFUL)");
                cbQResult.Items.Add("INCONCLUSIVE");
                cbQResult.Items.Add("DECEPTION INDICATED (DECEPTIVE)");
                cbQResult.Items.Add("NO RESULT");
                // Only relevant questions take an override. Picking the computed value clears the
                // override to null, so ExaminerResult holds only disagreements: if the computed
                // result is Deceptive and index 2 is picked, the override becomes null.
                cbQResult.SelectedIndexChanged += (a, b) => {
                    if (settingQ || curQ < 0 || curQ >= s.Questions.Count) return;
                    SessionQuestion q = s.Questions[curQ];
                    if (!q.Relevant) return;
                    SessionResult r = qIndexToResult(cbQResult.SelectedIndex);
                    q.ExaminerResult = (r == q.Result) ? (SessionResult?)null : r;
                    // Redraw the list so the colour bar follows the changed result.
                    lbQ.Invalidate();
                };
                Controls.Add(cbQResult);

                tbNotes = DlgKit.Box(this, UiText.T("RPT_Q_NOTES"), "", 356, 190, 624, 250);

                DlgKit.Caption(this, "FINAL CONCLUSION (OVERALL)", 356, 464, 624);
                cbOverall = new ComboBox { Location = new Point(356, 482), Width = 560, DropDownStyle = ComboBoxStyle.DropDownList };
                cbOverall.Items.Add("Use instrument result  (" + overallWord(s.Overall) + ")");
                cbOverall.Items.Add(overallWord(SessionResult.Truthful));
                cbOverall.Items.Add(overallWord(SessionResult.Inconclusive));
                cbOverall.Items.Add(overallWord(SessionResult.Deceptive));
                cbOverall.Items.Add("No determination");
                // A null examiner conclusion maps to index 0, which keeps the instrument result.
                cbOverall.SelectedIndex = overallToIndex(s.ExaminerOverall);
                Controls.Add(cbOverall);

                after = 530;          // notes box starts here
            }
            else
            {
                after = 100;
            }
            // With questions, the final notes sit below the overall box; without them the box
            // starts high and fills most of the window.
            tbFinal = DlgKit.Box(this, UiText.T("RPT_FINAL_NOTES"), s.FinalNotes, 20, after, 960,
                                 gradable ? 130 : 560);

            int y = 678;
            // The control-question option is hidden when there are no questions to list.
            cbControl = new CheckBox { Text = UiText.T("RPT_INCLUDE_CONTROL"), Location = new Point(20, y),
                                       AutoSize = true, Checked = true, Visible = gradable };
            cbLines   = new CheckBox { Text = UiText.T("RPT_RULED_LINES"), Location = new Point(gradable ? 300 : 20, y),
                                       AutoSize = true, Checked = true };
            Controls.Add(cbControl); Controls.Add(cbLines);

            lblStatus = new Label { Location = new Point(20, 714), Size = new Size(420, 18), Text = ReportAccount.StatusText() };
            Controls.Add(lblStatus);
            LinkLabel buyLink = new LinkLabel { Text = UiText.T("RPT_BUY_SHORT"), Location = new Point(20, 734), AutoSize = true };
            buyLink.LinkClicked += (a, b) => ReportAccount.OpenInBrowser(ReportAccount.BuyUrl);
            Controls.Add(buyLink);
            lnkSign = new LinkLabel { Location = new Point(200, 734), AutoSize = true };
            lnkSign.LinkClicked += (a, b) =>
            {
                if (ReportAccount.SignedIn)
                {
                    if (MessageBox.Show(this, string.Format(UiText.T("RPT_SIGN_OUT_ASK"), ReportAccount.AccountEmail), Text,
                                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        DlgKit.RunBusy(this, UiText.T("RPT_CHECKING"), () => { ReportAccount.SignOut(); return true; });
                    }
                }
                else SignInForm.Run(this);
                updateAccountLine();
            };
            Controls.Add(lnkSign);
            updateAccountLine();

            // Quietly refresh the account status in the background when already signed in.
            this.Shown += (a, b) =>
            {
                if (!ReportAccount.SignedIn) return;
                // The refresh runs on a thread-pool thread so the dialog stays responsive. The
                // label update is posted back to the UI thread with BeginInvoke, and a failure
                // there, such as a form already gone, is ignored.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    string e;
                    ReportAccount.Refresh(out e);
                    try { this.BeginInvoke((MethodInvoker)updateAccountLine); } catch { }
                });
            };

            var viewSample = DlgKit.Btn(this, UiText.T("RPT_VIEW_SAMPLE"), 20, 710, 170, 34,
                                       (a, b) => ViewSampleReport(this));
            var editProfile = DlgKit.Btn(this, UiText.T("RPT_PROFILE_MENU"), 530, 710, 170, 34, (a, b) =>
            {
                CompanyProfileForm.Open(this);
                // Take the profile's examiner name only when the box is still empty.
                tbExaminer.Text = tbExaminer.Text.Length > 0 ? tbExaminer.Text : ReportProfile.Current.ExaminerName;
            });
            var makePdf = DlgKit.Btn(this, UiText.T("RPT_MAKE_PDF"), 710, 710, 150, 34, (a, b) => createPdf());
            // Close commits and saves first, so the signature check in OnFormClosing matches and
            // no prompt appears.
            var close = DlgKit.Btn(this, UiText.T("RPT_CLOSE"), 870, 710, 110, 34, (a, b) =>
            {
                commit();
                saveNotesToFile();
                Close();
            });
            // Esc therefore runs the same commit and save as the Close button.
            CancelButton = close;
            DlgKit.Finish(this);
            SpyTheme.StyleButton(makePdf, SpyTheme.WCyan, true);
            makePdf.Font = new Font("Consolas", 10f, FontStyle.Bold);

            // Selecting the first question fills the editors, and the signature is taken after
            // that so it matches the session as loaded.
            if (gradable) lbQ.SelectedIndex = 0;
            savedSig = sessionSignature();
        }

        private void updateAccountLine()
        {
            // Also reached from the background refresh, which can arrive after the form is
            // disposed.
            if (IsDisposed) return;
            lblStatus.Text = ReportAccount.StatusText();
            lnkSign.Text = ReportAccount.SignedIn ? UiText.T("RPT_SIGN_OUT") : UiText.T("RPT_SIGN_IN");
        }

        private void drawQuestion(object sender, DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            SessionQuestion q = s.Questions[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (var bg = new SolidBrush(sel ? SpyTheme.WCyanDark : SpyTheme.WInput)) e.Graphics.FillRectangle(bg, e.Bounds);
            // The left bar uses the effective result: red for deceptive, green for truthful, amber
            // for inconclusive, dim for control questions and for no result.
            Color c = !q.Relevant ? SpyTheme.WTextDim
                    : q.EffectiveResult == SessionResult.Deceptive ? Color.FromArgb(255, 90, 110)
                    : q.EffectiveResult == SessionResult.Truthful  ? Color.FromArgb(52, 211, 153)
                    : q.EffectiveResult == SessionResult.Inconclusive ? Color.FromArgb(251, 191, 36) : SpyTheme.WTextDim;
            using (var br = new SolidBrush(c)) e.Graphics.FillRectangle(br, e.Bounds.Left, e.Bounds.Top + 3, 4, e.Bounds.Height - 6);
            // The tag is the 1-based number padded to two digits, R or C for relevant or control,
            // and a pencil when notes exist; a first question that is relevant and has notes reads
            // "01 [R] ✎ ".
            string tag = (e.Index + 1).ToString("00") + (q.Relevant ? " [R] " : " [C] ") + (q.Notes.Trim().Length > 0 ? "✎ " : "");
            TextRenderer.DrawText(e.Graphics, tag + q.Question, e.Font,
                new Rectangle(e.Bounds.Left + 10, e.Bounds.Top, e.Bounds.Width - 12, e.Bounds.Height),
                sel ? Color.White : SpyTheme.WText, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Index of the question whose notes are in the notes box; -1 before any selection.
        /// </summary>
        private int curQ = -1;
        private void selectQuestion(int i)
        {
            // Store the notes of the question being left before the box is refilled, or switching
            // questions would lose what was typed.
            if (curQ >= 0 && curQ < s.Questions.Count) s.Questions[curQ].Notes = tbNotes.Text;
            curQ = i;
            if (i < 0) return;
            SessionQuestion q = s.Questions[i];
            lblQuestion.Text = (i + 1).ToString("00") + ".  " + q.Question + "\n" + UiText.T("RPT_ANSWER") + ": " + (q.AnswerYes ? "YES" : "NO");
            // Clearing and refilling the items fires the change handler; the flag makes the
            // handler ignore it.
            settingQ = true;
            cbQResult.Items.Clear();
            if (q.Relevant)
            {
                cbQResult.Items.Add("NO DECEPTION INDICATED (TRUTHFUL)");
                cbQResult.Items.Add("INCONCLUSIVE");
                cbQResult.Items.Add("DECEPTION INDICATED (DECEPTIVE)");
                cbQResult.Items.Add("NO RESULT");
                cbQResult.Enabled = true;
                cbQResult.SelectedIndex = resultToQIndex(q.EffectiveResult);
            }
            else
            {
                // Control questions show one disabled N/A entry, so no override can be set for
                // them.
                cbQResult.Items.Add("N/A - CONTROL QUESTION (NOT SCORED)");
                cbQResult.Enabled = false;
                cbQResult.SelectedIndex = 0;
            }
            settingQ = false;
            tbNotes.Text = q.Notes;
            lbQ.Invalidate();
        }

        private void commit()
        {
            // Copies the editor contents into the session, trimming subject and case. It must run
            // before any save, signature comparison or PDF so they see the latest edits.
            if (curQ >= 0 && tbNotes != null) s.Questions[curQ].Notes = tbNotes.Text;
            s.FinalNotes = tbFinal.Text;
            s.Subject = tbSubject.Text.Trim();
            s.Case = tbCase.Text.Trim();
            if (cbOverall != null) s.ExaminerOverall = indexToOverall(cbOverall.SelectedIndex);
        }

        private static string overallWord(SessionResult r)
        {
            switch (r)
            {
                case SessionResult.Deceptive: return "DECEPTION INDICATED";
                case SessionResult.Inconclusive: return "INCONCLUSIVE";
                case SessionResult.Truthful: return "NO DECEPTION INDICATED";
                default: return "NO DETERMINATION";
            }
        }
        private static int overallToIndex(SessionResult? r)
        {
            if (!r.HasValue) return 0;
            // Indices follow the item order of the overall box: 0 means use the instrument result,
            // 4 means no determination.
            switch (r.Value) { case SessionResult.Truthful: return 1; case SessionResult.Inconclusive: return 2; case SessionResult.Deceptive: return 3; default: return 4; }
        }
        private static SessionResult? indexToOverall(int i)
        {
            // Inverse of overallToIndex: 4 stores an explicit None, while 0 or any other index
            // stores null, meaning the instrument result.
            switch (i) { case 1: return SessionResult.Truthful; case 2: return SessionResult.Inconclusive; case 3: return SessionResult.Deceptive; case 4: return SessionResult.None; default: return null; }
        }
        private static int resultToQIndex(SessionResult r)
        {
            // Indices follow the item order of the per-question box; None and any other value show
            // as NO RESULT.
            switch (r) { case SessionResult.Truthful: return 0; case SessionResult.Inconclusive: return 1; case SessionResult.Deceptive: return 2; default: return 3; }
        }
        private static SessionResult qIndexToResult(int i)
        {
            switch (i) { case 0: return SessionResult.Truthful; case 1: return SessionResult.Inconclusive; case 2: return SessionResult.Deceptive; default: return SessionResult.None; }
        }

        /// <summary>Quietly keep the examiner's notes in the session's own file (no dialog).</summary>
        private void saveNotesToFile()
        {
            // Sessions without a file path are not written. savedSig moves forward only after a
            // successful write, so a failed save still counts as unsaved; errors are logged, not
            // shown.
            if (s.FilePath == null) return;
            try { SessionFile.Write(s.FilePath, s); savedSig = sessionSignature(); }
            catch (Exception exx) { swLog.Error("ReportForm.saveNotes", exx); }
        }

        private string sessionSignature()
        {
            // The fields are joined with a \x01 separator to keep neighbouring values apart. The
            // overall conclusion enters as its numeric value, or a dash when unset, and every
            // question's notes and result override follow.
            string sig = s.Subject + "\x01" + s.Case + "\x01" + s.FinalNotes + "\x01" + (s.ExaminerOverall.HasValue ? ((int)s.ExaminerOverall.Value).ToString() : "-");
            foreach (SessionQuestion q in s.Questions) sig += "\x01" + q.Notes + "\x01" + (q.ExaminerResult.HasValue ? ((int)q.ExaminerResult.Value).ToString() : "-");
            return sig;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only sessions with a file are checked, and the prompt appears only when the
            // committed session differs from the last saved signature.
            if (s.FilePath != null)
            {
                commit();
                if (sessionSignature() != savedSig
                    && MessageBox.Show(this, UiText.T("RPT_SAVE_CHANGES"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    saveNotesToFile();
            }
            base.OnFormClosing(e);
        }

        private void createPdf()
        {
            commit();
            // The report id is made once and kept in the session, so later runs reuse it.
            if (s.ReportId.Length == 0) s.ReportId = ReportPdf.NewReportId(s);

            // Reports need an account with a credit. No account yet, or an empty
            // profile: offer to sign in / buy / make a sample / fill out the profile.
            // Re-making the same unchanged report is free, and so are the first few edits.
            bool sample = false;
            if (!ReportAccount.SignedIn)
            {
                // The choice follows button order: 0 signs in, 1 opens the buy page, 2 makes a
                // sample; any other value, including a closed prompt, cancels.
                int sch = ChoiceForm.Ask(this, UiText.T("RPT_CREATE_TITLE"), UiText.T("RPT_NEED_SIGNIN"),
                    new string[] { UiText.T("RPT_SIGN_IN"), UiText.T("RPT_BUY_SHORT"), UiText.T("RPT_MAKE_SAMPLE"), UiText.T("RPT_CANCEL") });
                if (sch == 0) { if (!SignInForm.Run(this)) return; }
                else if (sch == 1) { ReportAccount.OpenInBrowser(ReportAccount.BuyUrl); return; }
                else if (sch == 2) sample = true;
                else return;
            }

            ReportProfile acct = null;
            if (!sample)
            {
                string err = "";
                // The account refresh and profile read run inside RunBusy. Its bool result picks
                // the branch below, and err names the failure, such as NO_CONNECTION.
                bool okc = DlgKit.RunBusy(this, UiText.T("RPT_CHECKING"), () =>
                {
                    if (!ReportAccount.Refresh(out err)) return false;
                    acct = ReportAccount.AccountProfile();
                    return true;
                });
                lblStatus.Text = ReportAccount.StatusText();
                if (!okc)
                {
                    if (err == "NO_CONNECTION")
                    {
                        if (ChoiceForm.Ask(this, UiText.T("RPT_CREATE_TITLE"), UiText.T("RPT_NO_INTERNET"),
                            new string[] { UiText.T("RPT_MAKE_SAMPLE"), UiText.T("RPT_CANCEL") }) != 0) return;
                        sample = true;
                    }
                    else
                    {
                        MessageBox.Show(this, UiText.T("RPT_ACCOUNT_PROBLEM") + "\n\n" + err, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
                else if (acct == null || acct.IsEmpty)
                {
                    int ch = ChoiceForm.Ask(this, UiText.T("RPT_CREATE_TITLE"), UiText.T("RPT_PROFILE_EMPTY_WEB"),
                        new string[] { UiText.T("RPT_OPEN_PROFILE"), UiText.T("RPT_CONTINUE_ANYWAY"), UiText.T("RPT_CANCEL") });
                    if (ch == 0) { ReportAccount.OpenInBrowser(ReportAccount.ProfileUrl); return; }
                    if (ch != 1) return;
                    // Continuing with an empty profile keeps the returned profile, or a new blank
                    // one when none came back.
                    acct = acct ?? new ReportProfile();
                }
            }
            if (sample)
            {
                // SAMPLE: no login and no account - use (and offer to fill in) the local
                // company profile on this PC. The web login is only for paid reports.
                acct = ReportProfile.Current;
                if (acct.IsEmpty)
                {
                    if (MessageBox.Show(this, UiText.T("RPT_PROFILE_FIRST"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        using (CompanyProfileForm pf = new CompanyProfileForm()) pf.ShowDialog(this);
                    // Read the profile again after the dialog so anything just entered is used.
                    acct = ReportProfile.Current;
                }
            }

            // Sample = just open an ALREADY-MADE report from Assets (no dialog, no copy).
            if (sample && OpenBundledSample()) return;

            using (SaveFileDialog sd = new SaveFileDialog())
            {
                sd.Filter = "PDF (*.pdf)|*.pdf";
                sd.DefaultExt = "pdf"; sd.AddExtension = true;
                sd.InitialDirectory = reportFolder();
                // The file name is built from the session start date and the subject, falling back
                // to the report id when the subject is empty.
                sd.FileName = SessionFile.SafeName(s.Started.ToString("yyyy-MM-dd") + " Report " + (s.Subject.Length > 0 ? s.Subject : s.ReportId) + (sample ? " (sample)" : ""), 90);
                if (sd.ShowDialog(this) != DialogResult.OK) return;

                // Edit number taken for this report; it stays 0 for a first issue, an unchanged
                // re-make or a sample.
                int st = 0;
                if (!sample)
                {
                    // A first issue always needs a credit. After that an unchanged session is
                    // free, and a changed one takes the next edit number and pays only past the
                    // third: EditCount 2 gives edit 3, which is free; EditCount 3 gives edit 4,
                    // charged under key ID-e4.
                    bool first = !s.Issued;
                    bool changed = sessionSignature() != savedSig;   // a new report only once something has actually changed
                    bool needCredit;
                    string holder = s.ReportId;
                    if (first) needCredit = true;
                    else if (!changed) needCredit = false;
                    else { st = s.EditCount + 1; needCredit = st > 3; holder = s.ReportId + "-e" + st; }
                    if (needCredit)
                    {
                        bool charged = false; string cerr = "";
                        // The credit is keyed by the report id, or by the id plus the edit number,
                        // and sent with a fingerprint of the session.
                        string fp = ReportPdf.Fingerprint(s);
                        string key = holder;
                        bool ok = DlgKit.RunBusy(this, UiText.T("RPT_CHECKING"), () =>
                            ReportAccount.UseCredit(s, key, fp, out charged, out cerr));
                        lblStatus.Text = ReportAccount.StatusText();
                        if (!ok)
                        {
                            string msg = cerr == "NO_CREDITS" ? UiText.T("RPT_NO_CREDITS")
                                       : cerr == "NO_CONNECTION" ? UiText.T("RPT_NO_INTERNET")
                                       : UiText.T("RPT_ACCOUNT_PROBLEM") + "\n\n" + cerr;
                            // The other prompt has no buy button, so adding 1 lines up the
                            // indices: 1 means sample in both prompts.
                            int ch = cerr == "NO_CREDITS"
                                ? ChoiceForm.Ask(this, UiText.T("RPT_CREATE_TITLE"), msg, new string[] { UiText.T("RPT_BUY_SHORT"), UiText.T("RPT_MAKE_SAMPLE"), UiText.T("RPT_CANCEL") })
                                : (ChoiceForm.Ask(this, UiText.T("RPT_CREATE_TITLE"), msg, new string[] { UiText.T("RPT_MAKE_SAMPLE"), UiText.T("RPT_CANCEL") }) + 1);
                            // A closed two-button prompt gives -1 + 1 = 0, which must not open the buy page.
                            if (ch == 0 && cerr == "NO_CREDITS") { ReportAccount.OpenInBrowser(ReportAccount.BuyUrl); return; }
                            if (ch != 1) return;
                            // Falling back to a sample uses the local profile, and opening the
                            // bundled file ends the call.
                            sample = true; acct = ReportProfile.Current;
                            if (OpenBundledSample()) return;   // an already-made report opens straight away
                        }
                        else alreadyCharged = true;
                    }
                }

                Cursor = Cursors.WaitCursor;
                try
                {
                    ReportOptions o = new ReportOptions();
                    o.IncludeControl = cbControl.Checked;
                    o.RuledLinesWhenEmpty = cbLines.Checked;
                    o.Sample = sample;
                    o.ExaminerName = tbExaminer.Text.Trim();
                    ReportPdf.Create(sd.FileName, s, acct, o);
                    // Only a non-sample report marks the session issued and records the edit
                    // number, and only after Create returned without throwing.
                    if (!sample) { s.ExaminerName = o.ExaminerName; s.Issued = true; if (st > 0) s.EditCount = st; }
                    // Remember the chosen folder; reportFolder offers it next time.
                    try { swSettings.Set("ReportsFolder", Path.GetDirectoryName(sd.FileName)); } catch { }
                    // Saving also resets savedSig, so making the same report again right away
                    // counts as unchanged and is free.
                    saveNotesToFile();
                    Cursor = Cursors.Default;
                    // Open the new PDF in the shell's default viewer; a failure to launch is
                    // ignored.
                    try { Process.Start(new ProcessStartInfo(sd.FileName) { UseShellExecute = true }); } catch { }
                }
                catch (Exception ex)
                {
                    Cursor = Cursors.Default;
                    swLog.Error("ReportForm.createPdf", ex);
                    MessageBox.Show(this, UiText.T("RPT_FAILED") + "\n\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>Opens the already-made sample report from Assets\sample-report.pdf.</summary>
        private bool OpenBundledSample()
        {
            // Opens the sample in the default viewer when it is found, or says it is unavailable.
            // It returns true in both cases, so every caller stops after this call.
            string p = SampleReportPath();
            if (p != null)
            {
                try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); } catch { }
            }
            else MessageBox.Show(this, UiText.T("RPT_SAMPLE_UNAVAILABLE"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        public static void ViewSampleReport(IWin32Window owner)
        {
            // Static so any window can show the sample; it uses the same lookup as
            // OpenBundledSample.
            string p = SampleReportPath();
            if (p != null)
            {
                try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); } catch { }
            }
            else MessageBox.Show(owner, UiText.T("RPT_SAMPLE_UNAVAILABLE"), "USB Polygraph", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static string SampleReportPath()
        {
            try
            {
                // Starting from the running assembly's folder, look for Assets\sample-report.pdf
                // and then sample-report.pdf, moving one folder up each time for at most six
                // levels. At a root, GetDirectoryName gives null, which becomes an empty string
                // and ends the loop. No match or any exception yields null.
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
                for (int up = 0; up < 6 && dir.Length > 0; up++, dir = Path.GetDirectoryName(dir) ?? "")
                {
                    string p = Path.Combine(dir, "Assets", "sample-report.pdf");
                    if (File.Exists(p)) return p;
                    p = Path.Combine(dir, "sample-report.pdf");
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
            return null;
        }

        private static string reportFolder()
        {
            // Use the remembered folder if it still exists; otherwise create a reports folder
            // under Documents, or fall back to Documents itself if that fails.
            string saved = swSettings.Get("ReportsFolder", "");
            if (saved.Length > 0 && Directory.Exists(saved)) return saved;
            try { string p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "USB Polygraph Reports"); Directory.CreateDirectory(p); return p; }
            catch { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
        }
    }

    /// <summary>Simple dark prompt: a few buttons, returns the chosen index (-1 if closed).</summary>
    public class ChoiceForm : Form
    {
        /// <summary>
        /// Shows the prompt modally and returns the index of the pressed button, or -1 when it was
        /// closed another way; the form is disposed on return.
        /// </summary>
        public static int Ask(IWin32Window owner, string title, string message, params string[] buttons)
        {
            using (ChoiceForm fm = new ChoiceForm(title, message, buttons))
            {
                fm.ShowDialog(owner);
                return fm.choice;
            }
        }

        private int choice = -1;
        private ChoiceForm(string title, string message, string[] buttons)
        {
            // The width fits the buttons with 24-pixel margins but is never under 560: three
            // buttons need 24+3×160−10+24 = 518, so the width is 560.
            int bw = 150, gap = 10;
            int need = 24 + buttons.Length * (bw + gap) - gap + 24;
            int w = need > 560 ? need : 560;
            DlgKit.Prepare(this, title, w, 220);
            Label l = new Label { Text = message, Location = new Point(24, 22), Size = new Size(w - 48, 120) };
            Controls.Add(l);
            // Buttons are right-aligned: with width 560 and three buttons, x0 = 560−24−480+10 =
            // 66, so they sit at 66, 226 and 386 and end at 536.
            int x0 = w - 24 - buttons.Length * (bw + gap) + gap;
            for (int i = 0; i < buttons.Length; i++)
            {
                int idx = i;
                Button b = DlgKit.Btn(this, buttons[i], x0 + i * (bw + gap), 166, bw, 34, (a, e) => { choice = idx; Close(); });
                // The first button answers Enter and the last answers Esc; in every call in this
                // form the last button is cancel.
                if (i == 0) AcceptButton = b;
                if (i == buttons.Length - 1) CancelButton = b;
            }
            DlgKit.Finish(this);
            // The message label is added first, so Controls[1] is expected to be the first,
            // default button, and it gets the accent style; the type check covers any other
            // layout.
            if (Controls.Count > 1 && Controls[1] is Button) { SpyTheme.StyleButton((Button)Controls[1], SpyTheme.WCyan, true); ((Button)Controls[1]).Font = new Font("Consolas", 9.5f, FontStyle.Bold); }
        }
    }
}
