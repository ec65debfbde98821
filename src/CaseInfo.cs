/*
 * First wizard page: the case name, the subject's name and sex, kept in Form1.gameInfo. Next goes
 * on to the question list; Back returns to the startup menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace USBPolygraph2
{
    /// <summary>
    /// The page has no state of its own: it reads Form1.gameInfo when it is built and writes back
    /// to it only when Back or Next is clicked, so closing the window another way drops the edits.
    /// </summary>
    public class CaseInfo : Form
    {
        private TextBox tbCase, tbSubject;
        private RadioButton rbMale, rbFemale;
        private Button butBack, butNext;

        public CaseInfo()
        {
            // lg indexes every *_Array of Form1.localized by the current language; the two field
            // labels come from UI.UiText.T instead.
            int lg = (int)Form1.localized.mLanguage;
            Text = Form1.localized.Case_Info_Array[lg];
            ClientSize = new Size(640, 360);
            Font font = new Font("Courier New", 9F);

            Controls.Add(new Label { Text = UI.UiText.T("CASE"), Location = new Point(20, 20), AutoSize = true, Font = font });
            // Both boxes start from the values already in gameInfo, so going back to this page
            // shows what was typed before.
            tbCase = new TextBox { Name = "tbCase", Location = new Point(20, 40), Size = new Size(600, 23), Text = Form1.gameInfo.sCase };
            Controls.Add(tbCase);
            Controls.Add(new Label { Text = UI.UiText.T("SUBJECT"), Location = new Point(20, 84), AutoSize = true, Font = font });
            tbSubject = new TextBox { Name = "tbSubject", Location = new Point(20, 104), Size = new Size(600, 23), Text = Form1.gameInfo.sSubject };
            Controls.Add(tbSubject);
            // The two buttons share one container, so they stay exclusive, and bIsMale checks
            // exactly one of them.
            rbMale = new RadioButton { Name = "rbMale", Text = Form1.localized.Male_Array[lg], Location = new Point(20, 148), AutoSize = true, Checked = Form1.gameInfo.bIsMale };
            rbFemale = new RadioButton { Name = "rbFemale", Text = Form1.localized.Female_Array[lg], Location = new Point(160, 148), AutoSize = true, Checked = !Form1.gameInfo.bIsMale };
            Controls.Add(rbMale);
            Controls.Add(rbFemale);

            butBack = new Button { Name = "butBack", Text = Form1.localized.Back_Array[lg], Location = new Point(436, 324), Size = new Size(84, 26) };
            butNext = new Button { Name = "butNext", Text = Form1.localized.Next_Array[lg], Location = new Point(530, 324), Size = new Size(90, 26) };
            // Inside the MDI frame, exitExamToHome closes every child (this page too) and shows
            // the startup menu; shown on its own, the page just closes.
            butBack.Click += delegate
            {
                store();
                Form1 frame = MdiParent as Form1;
                if (frame != null) frame.exitExamToHome(); else Close();
            };
            butNext.Click += delegate
            {
                store();
                UI.WizardSkin.Navigate(this, new Questions());
            };
            Controls.Add(butBack);
            Controls.Add(butNext);

            // Runs after every control exists, with 0 for this first page; ExamPrep passes 2 and 3
            // for its two pages.
            UI.WizardSkin.Apply(this, 0);
        }

        /// <summary>
        /// Both texts are trimmed, and bIsMale follows rbMale alone, so "female" is stored as
        /// false.
        /// </summary>
        private void store()
        {
            Form1.gameInfo.sCase = tbCase.Text.Trim();
            Form1.gameInfo.sSubject = tbSubject.Text.Trim();
            Form1.gameInfo.bIsMale = rbMale.Checked;
        }
    }
}
