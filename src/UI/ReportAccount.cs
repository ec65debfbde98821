/*
 * Client of the report web portal: link-code sign-in, the signed-in account's status and
 * profile, and report credits. Calls are form POSTs under Site + "/reports/api/", answered with
 * JSON; a failed connection gives the error "NO_CONNECTION". The token and e-mail of the signed-in
 * account are kept in the settings. Site comes from the "ReportSite" setting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// Sign-in runs in two steps: StartSignIn gets a LinkStart, then the caller calls PollSignIn
    /// with it until the status is no longer "pending"; only "approved" stores a token.
    /// </summary>
    public static class ReportAccount
    {
        public class LinkStart
        {
            /// <summary>
            /// Device is what PollSignIn sends back to the server; Code and Url are only kept here.
            /// </summary>
            public string Code = "", Url = "", Device = "";
            /// <summary>Seconds between polls, and seconds until the code expires.</summary>
            public int Interval = 5, ExpiresIn = 600;
        }

        /// <summary>
        /// Trimming the trailing slash lets callers join paths with "/" without doubling it.
        /// </summary>
        public static string Site { get { return swSettings.Get("ReportSite", "http://localhost:5080").TrimEnd('/'); } }
        public static string BuyUrl { get { return Site + "/reports/buy"; } }
        public static string ProfileUrl { get { return Site + "/reports/profile"; } }

        public static string CurrentToken { get { return swSettings.Get("ReportToken", ""); } }
        public static string AccountEmail { get { return swSettings.Get("ReportEmail", ""); } }
        /// <summary>
        /// Only checks that a token is stored; the server is not asked.
        /// </summary>
        public static bool SignedIn { get { return CurrentToken.Length > 0; } }
        /// <summary>
        /// -1 means unknown; StatusText then shows no count, and SignOut puts it back to -1.
        /// </summary>
        private static int credits = -1;

        public static string StatusText()
        {
            if (!SignedIn) return "Not signed in";
            return "Signed in as " + AccountEmail + (credits >= 0 ? "  -  " + credits + " report credits" : "");
        }

        public static LinkStart StartSignIn(out string err)
        {
            Dictionary<string, object> d = call("link_start", null, out err);
            if (d == null) return null;
            LinkStart ls = new LinkStart { Code = S(d, "code"), Url = S(d, "url"), Device = S(d, "device") };
            int v;
            // Interval replaces the default only when positive; ExpiresIn takes any whole number
            // the server sends.
            if (int.TryParse(S(d, "interval"), out v) && v > 0) ls.Interval = v;
            if (int.TryParse(S(d, "expiresIn"), out v)) ls.ExpiresIn = v;
            return ls;
        }

        /// <summary>"approved" (and then signed in), "pending", "expired", "invalid" or "NO_CONNECTION".</summary>
        public static string PollSignIn(LinkStart link)
        {
            string err;
            Dictionary<string, object> d = call("link_poll", new Dictionary<string, string> { { "device", link.Device } }, out err);
            // Any answer other than a lost connection, such as ok: false, counts as "invalid".
            if (d == null) return err == "NO_CONNECTION" ? err : "invalid";
            string status = S(d, "status");
            // Any other status string is passed on as the server sent it.
            if (status == "approved")
            {
                swSettings.Set("ReportToken", S(d, "token"));
                swSettings.Set("ReportEmail", S(d, "email"));
            }
            return status;
        }

        public static void SignOut()
        {
            string err;
            // The server is told only while a token exists; the local token and e-mail are cleared
            // even if that call fails.
            if (SignedIn) call("sign_out", null, out err);
            swSettings.Set("ReportToken", "");
            swSettings.Set("ReportEmail", "");
            credits = -1;
        }

        /// <summary>Reads the account's status; false with err set when it cannot.</summary>
        public static bool Refresh(out string err)
        {
            Dictionary<string, object> d = call("account", null, out err);
            if (d == null) return false;
            int c;
            // A missing or unreadable count becomes 0, so after a successful Refresh StatusText
            // always shows a number.
            credits = int.TryParse(S(d, "credits"), out c) ? c : 0;
            swSettings.Set("ReportEmail", S(d, "email"));
            return true;
        }

        /// <summary>The letterhead kept on the account, or null.</summary>
        public static ReportProfile AccountProfile()
        {
            string err;
            Dictionary<string, object> d = call("profile", null, out err);
            if (d == null) return null;
            ReportProfile p = new ReportProfile();
            p.CompanyName = S(d, "companyName"); p.Tagline = S(d, "tagline"); p.Address = S(d, "address");
            p.Phone = S(d, "phone"); p.Email = S(d, "email"); p.Website = S(d, "website"); p.About = S(d, "about");
            p.ExaminerName = S(d, "examinerName"); p.ExaminerTitle = S(d, "examinerTitle"); p.License = S(d, "license");
            // The JSON reader gives a boolean, whose ToString is "True". Logo, signature and
            // wording are not filled from the account.
            p.PaperA4 = S(d, "paperA4") == "True";
            return p;
        }

        /// <summary>Spends one credit on the report key; err "NO_CREDITS" when the account has none.</summary>
        public static bool UseCredit(SessionData s, string key, string fingerprint, out bool charged, out string err)
        {
            charged = false;
            Dictionary<string, object> d = call("use_credit", new Dictionary<string, string>
                { { "key", key }, { "fp", fingerprint }, { "subject", s.Subject }, { "case", s.Case } }, out err);
            if (d == null) return false;
            charged = S(d, "charged") == "True";
            int c;
            // credits keeps its old value when the answer has no count.
            if (int.TryParse(S(d, "credits"), out c)) credits = c;
            return true;
        }

        public static void OpenInBrowser(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { swLog.Error("ReportAccount.OpenInBrowser", ex); }
        }

        /// <summary>
        /// POSTs the form to the API and returns the JSON answer when it holds ok: true; otherwise
        /// null with err set to its "error" field, or to NO_CONNECTION.
        /// </summary>
        private static Dictionary<string, object> call(string api, Dictionary<string, string> form, out string err)
        {
            err = "";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Site + "/reports/api/" + api);
                req.Method = "POST";
                // 15000 ms, the timeout for getting the request stream and the response.
                req.Timeout = 15000;
                req.ContentType = "application/x-www-form-urlencoded";
                // The bearer header is sent only while signed in, so link_start and link_poll go
                // without one before sign-in.
                if (SignedIn) req.Headers["Authorization"] = "Bearer " + CurrentToken;
                StringBuilder body = new StringBuilder();
                if (form != null)
                    foreach (KeyValuePair<string, string> kv in form)
                        body.Append(body.Length > 0 ? "&" : "").Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
                byte[] data = Encoding.UTF8.GetBytes(body.ToString());
                req.ContentLength = data.Length;
                using (Stream st = req.GetRequestStream()) st.Write(data, 0, data.Length);
                HttpWebResponse resp;
                // An HTTP error status throws a WebException that carries the response; its JSON
                // body is still read so the server's "error" field reaches err. With no response
                // at all (refused, timed out) it is rethrown and ends as NO_CONNECTION.
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException wex)
                {
                    resp = wex.Response as HttpWebResponse;
                    if (resp == null) throw;
                }
                using (resp)
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    Dictionary<string, object> d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(sr.ReadToEnd());
                    // "ok" must be a JSON true; a string "true" or a missing field fails.
                    if (d != null && d.ContainsKey("ok") && d["ok"] is bool && (bool)d["ok"]) return d;
                    err = S(d, "error");
                    // E.g. a 500 answer with no "error" field gives "HTTP 500". A body that is not
                    // JSON throws and goes to the last catch, where err becomes the exception's
                    // message.
                    if (err.Length == 0) err = "HTTP " + (int)resp.StatusCode;
                    return null;
                }
            }
            catch (WebException ex)
            {
                swLog.Error("ReportAccount." + api, ex);
                err = "NO_CONNECTION";
                return null;
            }
            catch (Exception ex)
            {
                swLog.Error("ReportAccount." + api, ex);
                err = ex.Message;
                return null;
            }
        }

        private static string S(Dictionary<string, object> d, string k)
        {
            object v;
            // Gives "" for a null dictionary, a missing key or a null value, so callers never get
            // null.
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }
    }
}
