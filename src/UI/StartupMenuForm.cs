/*
 * Shows a borderless start dialog, centered on its parent, with a title, four stacked choice
 * buttons and a hint line. Each button carries its Option in Tag. Clicking one stores that Option
 * in Choice and passes it to the Picked callback. OnPick neither closes the form nor sets a
 * DialogResult, so whatever is assigned to Picked decides what happens next.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace USBPolygraph2.UI
{
    public class StartupMenuForm : Form
    {
        public enum Option { None, Tutorial, ExamWizard, OpenInterro, OpenSaved }

        /// <summary>
        /// Stays None until a tagged button is clicked, then keeps the last picked value.
        /// </summary>
        public Option Choice = Option.None;
        /// <summary>
        /// A public delegate field rather than an event, so any code can replace or clear it with
        /// plain assignment.
        /// </summary>
        public Action<Option> Picked;

        public StartupMenuForm()
        {
            Name = "HomeMenu";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(14, 20, 30);
            ClientSize = new Size(460, 470);
            ShowInTaskbar = false;
            // Form-level key events fire before the focused button receives them.
            KeyPreview = true;
            // The language enum's numeric value is used as an index into the per-language string
            // arrays of Form1.localized.
            int L = (int)Form1.localized.mLanguage;

            Label title = new Label()
            {
                Text = UiText.T("START_MENU_TITLE"),
                ForeColor = Color.FromArgb(120, 220, 235),
                Font = new Font("Segoe UI", 15f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 74,
            };
            Controls.Add(title);

            // Parallel to the options array: labels[i] is shown on the button tagged options[i],
            // so an added entry needs a match in both arrays.
            string[] labels =
            {
                UiText.T("TUTORIAL"),
                Form1.localized.Exam_Wizard_Array[L],
                Form1.localized.Open_Interrogation_Array[L],
                UiText.T("OPEN_SAVED_EXAM"),
            };
            Option[] options =
            {
                Option.Tutorial, Option.ExamWizard, Option.OpenInterro, Option.OpenSaved,
            };
            // Buttons are 60 high and 72 apart, so their tops fall at 92, 164, 236 and 308. The
            // last one ends at 368, above the bottom-docked hint, which starts at 436.
            int y = 92;
            for (int index = 0; index < labels.Length; index++)
            {
                Button button = new Button()
                {
                    Text = labels[index],
                    Tag = options[index],
                    TabStop = true,
                    Cursor = Cursors.Hand,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(24, 34, 48),
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                };
                button.FlatAppearance.BorderColor = Color.FromArgb(70, 110, 130);
                button.FlatAppearance.BorderSize = 1;
                button.SetBounds(60, y, 340, 60);
                button.Click += OnPick;
                Controls.Add(button);
                y += 72;
            }

            Label hint = new Label()
            {
                Text = UiText.T("START_MENU_HINT"),
                ForeColor = Color.FromArgb(120, 140, 160),
                Font = new Font("Segoe UI", 8.5f),
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Bottom,
                Height = 34,
            };
            Controls.Add(hint);
        }

        private void OnPick(object sender, EventArgs e)
        {
            Button button = sender as Button;
            // If the sender is not a button tagged with an Option, Choice keeps its previous
            // value, but Picked is still invoked with it.
            if (button != null && button.Tag is Option)
            {
                Choice = (Option)button.Tag;
            }
            // Copying to a local means the delegate cannot become null between the check and the
            // call.
            Action<Option> handler = Picked;
            if (handler != null)
            {
                handler(Choice);
            }
        }
    }
}
