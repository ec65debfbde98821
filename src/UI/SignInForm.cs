/*
 * Runs a device-code sign-in inside a modal dialog. Run asks ReportAccount for a code, then shows
 * the form, which opens the sign-in page in the browser and polls ReportAccount on a timer. Each
 * poll runs on a thread-pool thread and hands its result back to the UI thread through
 * BeginInvoke. The busy and done flags, read and written only on the UI thread, stop polls from
 * overlapping and stop all polling once approval arrives. After the dialog closes, the caller gets
 * ReportAccount.SignedIn, whatever way the form was closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// Device-code sign-in: opens the sign-in page in the browser, displays the code,
    /// and polls until it is approved or expires.
    /// </summary>
    public class SignInForm : Form
    {
        private ReportAccount.LinkStart link;
        private Label lblCode, lblState;
        private Timer timer;
        private DateTime expires;
        private bool busy, done;

        public static bool Run(IWin32Window owner)
        {
            string err = string.Empty;
            ReportAccount.LinkStart ls = null;
            // ls and err are filled inside the delegate, and a null ls is what tells the caller
            // that starting the sign-in failed.
            DlgKit.RunBusy(owner, UiText.T("RPT_CHECKING"), delegate { ls = ReportAccount.StartSignIn(out err); return ls != null; });
            if (ls == null)
            {
                // A "NO_CONNECTION" error gets its own message; any other error text is appended
                // to the general account-problem message.
                MessageBox.Show(owner, err == "NO_CONNECTION" ? UiText.T("RPT_NO_INTERNET_SIGNIN")
                    : (UiText.T("RPT_ACCOUNT_PROBLEM") + "\n\n" + err), "USB Polygraph", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            using (SignInForm f = new SignInForm(ls))
                f.ShowDialog(owner);
            // The result is read after the dialog closes, so cancelling and expiry both come out
            // as whatever SignedIn holds then.
            return ReportAccount.SignedIn;
        }

        private SignInForm(ReportAccount.LinkStart ls)
        {
            link = ls;
            // The deadline is taken from the local clock at construction, for example ExpiresIn
            // 600 gives ten minutes from now; poll compares against it before every request.
            expires = DateTime.Now.AddSeconds(ls.ExpiresIn);

            DlgKit.Prepare(this, UiText.T("RPT_SIGN_IN"), 560, 330);

            Controls.Add(new Label { Text = UiText.T("RPT_SIGNIN_HELP"), Location = new Point(24, 20), Size = new Size(512, 60) });

            lblCode = new Label
            {
                Text = ls.Code,
                Location = new Point(24, 86),
                Size = new Size(512, 70),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Consolas", 30, FontStyle.Bold)
            };
            Controls.Add(lblCode);

            lblState = new Label { Text = UiText.T("RPT_SIGNIN_WAIT"), Location = new Point(24, 170), Size = new Size(512, 44), TextAlign = ContentAlignment.MiddleCenter };
            Controls.Add(lblState);

            Button bOpen = DlgKit.Btn(this, UiText.T("RPT_SIGNIN_OPEN"), 206, 274, 200, 34, delegate { ReportAccount.OpenInBrowser(link.Url); });
            Button bClose = DlgKit.Btn(this, UiText.T("RPT_CANCEL"), 416, 274, 120, 34, delegate { Close(); });
            CancelButton = bClose;

            DlgKit.Finish(this);
            lblCode.ForeColor = SpyTheme.WCyan;
            SpyTheme.StyleButton(bOpen, SpyTheme.WCyan, true);
            bOpen.Font = new Font("Consolas", 9.5f, FontStyle.Bold);

            // The page is opened once automatically when the dialog first appears; the button
            // above opens the same link again on demand.
            Shown += delegate { ReportAccount.OpenInBrowser(link.Url); };

            // Interval is in seconds, so an Interval of 5 polls every 5000 ms.
            timer = new Timer { Interval = link.Interval * 1000 };
            timer.Tick += delegate { poll(); };
            timer.Start();
            FormClosed += delegate { timer.Stop(); timer.Dispose(); };
        }

        private void poll()
        {
            // busy skips ticks while a request is still out, so a slow server never has two polls
            // running; done stops further work after approval.
            if (busy || done)
                return;
            if (DateTime.Now > expires)
            {
                timer.Stop();
                lblState.Text = UiText.T("RPT_SIGNIN_EXPIRED");
                return;
            }
            busy = true;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                string st = ReportAccount.PollSignIn(link);
                try
                {
                    // BeginInvoke throws if the window handle no longer exists, and the empty
                    // catch below then drops the late result.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        busy = false;
                        if (IsDisposed)
                            return;
                        if (st == "approved")
                        {
                            done = true;
                            timer.Stop();
                            lblState.Text = string.Format(UiText.T("RPT_SIGNED_IN_AS"), ReportAccount.AccountEmail);
                            // A one-shot timer leaves the signed-in message on screen for 1.2
                            // seconds before closing the dialog.
                            Timer t = new Timer { Interval = 1200 };
                            t.Tick += delegate { t.Stop(); t.Dispose(); Close(); };
                            t.Start();
                        }
                        else if (st == "expired" || st == "invalid")
                        {
                            // Expired or invalid codes stop polling but leave the dialog open, so
                            // the user can read the message and cancel.
                            timer.Stop();
                            lblState.Text = UiText.T("RPT_SIGNIN_EXPIRED");
                        }
                        else if (st == "NO_CONNECTION")
                        {
                            // Lost connectivity only changes the text; the timer keeps running, so
                            // polling resumes by itself.
                            lblState.Text = UiText.T("RPT_NO_INTERNET_SIGNIN");
                        }
                        else
                            lblState.Text = UiText.T("RPT_SIGNIN_WAIT");
                    });
                }
                catch { }
            });
        }
    }
}
