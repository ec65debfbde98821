/*
 * Edits the report letterhead locally, or sends a signed-in examiner to the online profile
 * instead. The form works on a clone of ReportProfile.Current. The constructor fills a two-column
 * layout from it, and the image pickers change only the remembered file paths and previews. save
 * writes the trimmed fields back, copies newly picked images into ReportProfile.Folder, then calls
 * Save on the clone. The dialog closes with OK only after a successful save; on failure it stays
 * open with the typed values intact. The form owns the preview bitmaps and disposes them when they
 * are replaced or when the form is disposed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// Exam-report branding (edit -> profile). Deliberately <b>not</b> part of the project document:
    /// the letterhead is the same for every exam, so it is kept once in <see cref="ReportProfile"/>.
    /// Logo and signature are shown in previews with pickers and removers; picked images are copied
    /// into the branding folder by <see cref="ReportProfile.CopyImage"/>, and Remove only clears the
    /// reference.
    /// </summary>
    public class CompanyProfileForm : Form
    {
        /// <summary>
        /// Working copy filled by save and persisted by its own Save call.
        /// </summary>
        private readonly ReportProfile p;
        private TextBox tbCompany, tbTagline, tbAddress, tbPhone, tbEmail, tbWebsite, tbAbout;
        private TextBox tbExaminer, tbTitle, tbLicense;
        private TextBox tbCert, tbDisclaimer;
        private PictureBox pbLogo, pbSig;
        private ComboBox cbPaper;
        private string logoFile, sigFile;   // chosen files; Save copies them into the profile folder

        // -------------------------------------------- Format -> Company Profile: online or local ------

        /// <summary>
        /// Once an examiner is signed in the letterhead lives on the online account, so this offers to
        /// open the browser to it. Otherwise the local form below edits the ReportProfile.
        /// </summary>
        public static void Open(IWin32Window owner)
        {
            // A signed-in examiner never reaches the local form. Choice 0 opens the browser; any
            // other answer just returns.
            if (ReportAccount.SignedIn)
            {
                if (ChoiceForm.Ask(owner, UiText.T("RPT_PROFILE_MENU"),
                        string.Format(UiText.T("RPT_PROFILE_ONLINE"), ReportAccount.AccountEmail),
                        new string[] { UiText.T("RPT_OPEN_PROFILE"), UiText.T("RPT_CANCEL") }) == 0)
                    ReportAccount.OpenInBrowser(ReportAccount.ProfileUrl);
                return;
            }
            using (var f = new CompanyProfileForm())
                f.ShowDialog(owner);
        }

        public CompanyProfileForm()
        {
            // Image paths start from the profile's stored files. Remove followed by Cancel never
            // reaches save, so nothing is persisted.
            p = ReportProfile.Current.Clone();
            logoFile = p.LogoFile;
            sigFile = p.SignatureFile;

            DlgKit.Prepare(this, UiText.T("RPT_PROFILE_TITLE"), 860, 696);

            var help = new Label
            {
                Text = UiText.T("RPT_PROFILE_HELP"),
                Location = new Point(20, 14), Size = new Size(820, 34)
            };
            Controls.Add(help);

            // left column: company; right column: examiner, logo, signature, paper.
            int lx = 20, mx = 450, fw = 390, sw = 200, top = 56;

            tbCompany  = DlgKit.Box(this, UiText.T("RPT_COMPANY"),  p.CompanyName, lx, top, fw);
            tbTagline  = DlgKit.Box(this, UiText.T("RPT_TAGLINE"),  p.Tagline,     lx, top + 48, fw);
            tbAddress  = DlgKit.Box(this, UiText.T("RPT_ADDRESS"),  p.Address,     lx, top + 96, fw, 48);
            tbPhone    = DlgKit.Box(this, UiText.T("RPT_PHONE"),    p.Phone,       lx, top + 166, sw - 10);
            tbEmail    = DlgKit.Box(this, UiText.T("RPT_EMAIL"),    p.Email,       lx + 200, top + 166, sw - 10);
            tbWebsite  = DlgKit.Box(this, UiText.T("RPT_WEBSITE"),  p.Website,     lx, top + 214, fw);
            tbAbout    = DlgKit.Box(this, UiText.T("RPT_ABOUT"),    p.About,       lx, top + 262, fw, 100);

            tbExaminer = DlgKit.Box(this, UiText.T("RPT_EXAMINER"),       p.ExaminerName,  mx, top, fw);
            tbTitle    = DlgKit.Box(this, UiText.T("RPT_EXAMINER_TITLE"), p.ExaminerTitle, mx, top + 48, sw - 10);
            tbLicense  = DlgKit.Box(this, UiText.T("RPT_LICENSE"),        p.License,       mx + 200, top + 48, sw - 10);

            // Logo + signature images: label, preview, buttons.
            DlgKit.Caption(this, UiText.T("RPT_LOGO"), mx, top + 96, fw);
            pbLogo = new PictureBox
            {
                Location = new Point(mx, top + 114), Size = new Size(sw, 80),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(242, 249, 255)
            };
            // If the stored file is missing or unreadable, the preview is empty but logoFile still
            // holds the stored path until Remove or a new pick changes it.
            pbLogo.Image = DlgKit.LoadPreview(logoFile);
            Controls.Add(pbLogo);
            DlgKit.Btn(this, UiText.T("RPT_BROWSE"), mx + sw + 10, top + 114, 110, 30,
                (s, e) => pickImage(true));
            DlgKit.Btn(this, UiText.T("RPT_REMOVE"), mx + sw + 10, top + 150, 110, 30,
                (s, e) => { logoFile = ""; setPreview(pbLogo, null); });

            DlgKit.Caption(this, UiText.T("RPT_SIGNATURE"), mx, top + 206, fw);
            pbSig = new PictureBox
            {
                Location = new Point(mx, top + 224), Size = new Size(sw, 56),
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White
            };
            pbSig.Image = DlgKit.LoadPreview(sigFile);
            Controls.Add(pbSig);
            DlgKit.Btn(this, UiText.T("RPT_BROWSE"), mx + sw + 10, top + 224, 110, 30,
                (s, e) => pickImage(false));
            DlgKit.Btn(this, UiText.T("RPT_REMOVE"), mx + sw + 10, top + 258, 110, 30,
                (s, e) => { sigFile = ""; setPreview(pbSig, null); });

            DlgKit.Caption(this, UiText.T("RPT_PAPER"), mx, top + 298, sw - 10);
            cbPaper = new ComboBox
            {
                Location = new Point(mx, top + 316), Width = sw - 10,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cbPaper.Items.AddRange(new object[] { "US Letter", "A4" });
            // Index 0 is US Letter and 1 is A4, matching the item order above; save maps back with
            // SelectedIndex == 1.
            cbPaper.SelectedIndex = p.PaperA4 ? 1 : 0;
            Controls.Add(cbPaper);

            // Certification + disclaimer text.
            tbCert       = DlgKit.Box(this, UiText.T("RPT_CERT_TEXT"),  p.CertificationText, lx, top + 392,
                                      820, 58);
            tbDisclaimer = DlgKit.Box(this, UiText.T("RPT_DISCLAIMER"), p.DisclaimerText, lx, top + 472,
                                      820, 58);

            // Save has no DialogResult, so the form closes only when save succeeds and sets OK
            // itself.
            Button ok = DlgKit.Btn(this, UiText.T("RPT_SAVE"), 580, 646, 125, 34,
                (s, e) => save());
            Button cancel = DlgKit.Btn(this, UiText.T("RPT_CANCEL"), 715, 646, 125, 34, null);
            cancel.DialogResult = DialogResult.Cancel;
            // Escape presses Cancel, whose DialogResult closes the modal dialog without calling
            // save.
            CancelButton = cancel;
            // Finish runs after every control exists. The Save button is styled afterwards, so its
            // accent comes after the dark pass.
            DlgKit.Finish(this);
            SpyTheme.StyleButton(ok, SpyTheme.WCyan, true);
            ok.Font = cancel.Font = new Font("Consolas", 10f, FontStyle.Bold);
        }

        private void setPreview(PictureBox pb, Image img)
        {
            // The new image is assigned before the old one is disposed, so the PictureBox never
            // holds a disposed bitmap. Passing null clears the preview.
            Image old = pb.Image;
            pb.Image = img;
            if (old != null) old.Dispose();
        }

        private void pickImage(bool isLogo)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
                ofd.Title = isLogo ? UiText.T("RPT_LOGO") : UiText.T("RPT_SIGNATURE");
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                // The picked file is decoded first. If that fails, a warning is shown and the
                // previous path and preview stay.
                Image img = DlgKit.LoadPreview(ofd.FileName);
                if (img == null)
                {
                    MessageBox.Show(this, UiText.T("RPT_BAD_IMAGE"), Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                if (isLogo)
                {
                    // Only the source path is remembered here. Copying waits for save, so
                    // cancelling copies nothing.
                    logoFile = ofd.FileName;
                    setPreview(pbLogo, img);
                }
                else
                {
                    sigFile = ofd.FileName;
                    setPreview(pbSig, img);
                }
            }
        }

        private void save()
        {
            try
            {
                // Every field is trimmed, so input that is only whitespace is stored as empty.
                p.CompanyName = tbCompany.Text.Trim();
                p.Tagline = tbTagline.Text.Trim();
                p.Address = tbAddress.Text.Trim();
                p.Phone = tbPhone.Text.Trim();
                p.Email = tbEmail.Text.Trim();
                p.Website = tbWebsite.Text.Trim();
                p.About = tbAbout.Text.Trim();
                p.ExaminerName = tbExaminer.Text.Trim();
                p.ExaminerTitle = tbTitle.Text.Trim();
                p.License = tbLicense.Text.Trim();
                string cert = tbCert.Text.Trim();
                // Text equal to the current default is stored as empty rather than as a copy of
                // the default wording.
                p.Certification = cert == ReportProfile.DefaultCertification() ? "" : cert;
                string disc = tbDisclaimer.Text.Trim();
                p.Disclaimer = disc == ReportProfile.DefaultDisclaimer() ? "" : disc;
                p.PaperA4 = cbPaper.SelectedIndex == 1;

                // Only copy when the user picked a NEW file — files already in the profile folder
                // are kept as they are.
                string dir = ReportProfile.Folder;
                // An empty path clears the reference. A path under ReportProfile.Folder, such as
                // the stored file, leaves p.LogoFile unchanged. Any other path is copied, and
                // p.LogoFile takes the path CopyImage returns. The prefix test ignores case, as
                // Windows paths do.
                if (logoFile.Length == 0) p.LogoFile = "";
                else if (!logoFile.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                    p.LogoFile = ReportProfile.CopyImage(logoFile, "logo");
                if (sigFile.Length == 0) p.SignatureFile = "";
                else if (!sigFile.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                    p.SignatureFile = ReportProfile.CopyImage(sigFile, "signature");

                // Save comes after the copies, so a failed copy throws before this profile is
                // persisted.
                p.Save();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                // The error is logged and shown, and the dialog stays open with its inputs so the
                // user can retry or cancel.
                swLog.Error("CompanyProfileForm.save", ex);
                MessageBox.Show(this, UiText.T("SAVE_FAILED") + "\n\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The preview bitmaps come from LoadPreview and belong to the form, so they are
            // disposed here along with the managed resources.
            if (disposing)
            {
                if (pbLogo != null && pbLogo.Image != null) pbLogo.Image.Dispose();
                if (pbSig != null && pbSig.Image != null) pbSig.Image.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
