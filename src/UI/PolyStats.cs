using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    // ---------------------------------------------------------------------
    // Anonymous app usage stats + update check + admin messages.
    // Lightweight, fail-silent: a network/offline hiccup must NEVER disturb
    // the examiner, so every call swallows exceptions.
    //
    // Fire-and-forget from Form1: PolyStats.Event("app_open")  /  Event("report")
    // ---------------------------------------------------------------------
    public static class PolyStats
    {
        /// <summary>
        /// Key for the HMAC-SHA256 signature that Sign computes; changing it changes every sig
        /// value sent.
        /// </summary>
        private const string HmacSecret = "REPLACE_WITH_HMAC_SECRET";

        /// <summary>
        /// Event names passed as ev; each goes out unchanged in the ev field and as the first
        /// signed value.
        /// </summary>
        public const string EV_APP_OPEN = "app_open";
        public const string EV_WIZARD = "wizard";           // new exam setup
        public const string EV_INTERROGATION = "interrogation"; // per subject
        public const string EV_REPORT = "report";

        // Ping endpoint under the portal site root (ReportAccount.Site).
        private static string Url { get { return ReportAccount.Site + "/reports/api/app_ping.ashx"; } }

        /// <summary>
        /// Falls back to "PC" when the machine name can't be read, so the signed string always has
        /// a value here.
        /// </summary>
        private static string Machine
        {
            get { try { return Environment.MachineName; } catch { return "PC"; } }
        }

        /// <summary>
        /// Empty when the assembly info can't be read; the same value is signed, posted as ver and
        /// put in the User-Agent.
        /// </summary>
        private static string Version
        {
            get { try { return Form1.gAssemblyInfo.sFileVersion; } catch { return ""; } }
        }

        /// <summary>
        /// Returns the HMAC-SHA256 of the UTF-8 text as 64 lowercase hex characters (32 bytes, two
        /// digits each); null data is signed as an empty string.
        /// </summary>
        private static string Sign(string data)
        {
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(HmacSecret)))
            {
                byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes(data ?? ""));
                StringBuilder sb = new StringBuilder(b.Length * 2);
                foreach (byte x in b) sb.Append(x.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Fire-and-forget usage ping / update check. Never blocks or throws.</summary>
        public static void Event(string ev)
        {
            // The delegate runs on a pool thread and its result is discarded; the catch stops an
            // escaping exception, which on a pool thread would end the process.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { CheckIn(ev); } catch { /* fail silent */ }
            });
        }

        /// <summary>Performs one check-in and returns the server response (or empty on failure).</summary>
        public static PingResult CheckIn(string ev)
        {
            // Returned with its defaults (Ok false, empty strings, no messages) on every early
            // exit or error.
            PingResult res = new PingResult();
            try
            {
                string machine = Machine;
                string ver = Version;
                // Unix time in whole seconds; the cast drops the fraction.
                long ts = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // Sixteen hex characters taken from a 32-character GUID, so two pings in the same
                // second still sign different strings.
                string nonce = Guid.NewGuid().ToString("N").Substring(0, 16);
                // Signs the same five values that are posted, in this order, joined by newlines; a
                // field added to f without also being added here goes out unsigned.
                string sig = Sign(ev + "\n" + machine + "\n" + ver + "\n" + ts + "\n" + nonce);

                Dictionary<string, string> f = new Dictionary<string, string>();
                f["ev"] = ev;
                f["machine"] = machine;
                f["ver"] = ver;
                // Invariant culture gives plain digits; for a positive count this is the same text
                // that the concatenation above signed.
                f["ts"] = ts.ToString(CultureInfo.InvariantCulture);
                f["nonce"] = nonce;
                f["sig"] = sig;

                // Adds TLS 1.2 to the process-wide protocol set without removing the ones already
                // enabled, so it affects every later request in the process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                req.Method = "POST";
                // Both timeouts are 15 s, so a stalled server can hold a pool thread that long for
                // each phase.
                req.Timeout = 15000;
                req.ReadWriteTimeout = 15000;
                req.UserAgent = "USBPolygraph/" + ver;
                req.ContentType = "application/x-www-form-urlencoded";
                // Send the portal account token if logged in.
                try { string t = ReportAccount.CurrentToken; if (!string.IsNullOrEmpty(t)) req.Headers["Authorization"] = "Bearer " + t; } catch { }

                // Builds the urlencoded body: each key and value is percent-encoded and pairs are
                // joined by &, so spaces, & or = in a machine name can't split a pair.
                StringBuilder body = new StringBuilder();
                foreach (KeyValuePair<string, string> kv in f)
                {
                    if (body.Length > 0) body.Append('&');
                    body.Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value ?? ""));
                }
                byte[] data = Encoding.UTF8.GetBytes(body.ToString());
                // ContentLength is the byte count of the UTF-8 body, not its character count.
                req.ContentLength = data.Length;
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);

                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException wex)
                {
                    // Non-200 responses still arrive with a response object.
                    resp = wex.Response as HttpWebResponse;
                    // A WebException with no response, such as a timeout or refused connection, is
                    // rethrown to the outer catch and logged.
                    if (resp == null) throw;
                }
                using (resp)
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string text = sr.ReadToEnd();
                    // Any status other than 200 returns the defaults, even when the body holds
                    // JSON.
                    if (resp.StatusCode != HttpStatusCode.OK) return res;
                    Dictionary<string, object> d;
                    // A null result, as from a body of "null", becomes an empty dictionary so the
                    // lookups below give false and empty strings; malformed JSON returns the
                    // defaults.
                    try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text) ?? new Dictionary<string, object>(); }
                    catch { return res; }

                    // B accepts only a real JSON true; a string "true" or the number 1 reads as
                    // false.
                    res.Ok = B(d, "ok");
                    res.LatestVersion = S(d, "latestVersion");
                    res.DownloadUrl = S(d, "downloadUrl");
                    res.ReleaseNotes = S(d, "releaseNotes");
                    res.Mandatory = B(d, "mandatory");
                    object list;
                    if (d.TryGetValue("messages", out list))
                    {
                        // Only an array held as object[] is read; inside it, entries that are not
                        // dictionaries are skipped.
                        object[] arr = list as object[];
                        if (arr != null) foreach (object o in arr)
                            {
                                Dictionary<string, object> m = o as Dictionary<string, object>;
                                // Id goes through I, so a missing or non-numeric id becomes 0.
                                if (m != null) res.Messages.Add(new Message { Id = I(m, "id"), Title = S(m, "title"), Body = S(m, "body") });
                            }
                    }
                }
            }
            catch (Exception ex)
            {
                // The logger call is wrapped too, so a logging failure can't escape CheckIn.
                try { Pelrerio.Libs.swLog.Error("PolyStats " + ev, ex); } catch { }
            }
            return res;
        }

        /// <summary>
        /// S turns a missing key or a null value into "" and anything else into its ToString, e.g.
        /// 42 gives "42".
        /// </summary>
        private static string S(Dictionary<string, object> d, string k) { object v; return (d != null && d.TryGetValue(k, out v) && v != null) ? v.ToString() : ""; }
        private static int I(Dictionary<string, object> d, string k) { int v; return int.TryParse(S(d, k), out v) ? v : 0; }
        private static bool B(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }

        public class Message { public int Id; public string Title = ""; public string Body = ""; }
        /// <summary>
        /// Reply of one check-in; any value the server left out keeps the default set here.
        /// </summary>
        public class PingResult
        {
            public bool Ok;
            public bool Mandatory;
            public string LatestVersion = "";
            public string DownloadUrl = "";
            public string ReleaseNotes = "";
            public List<Message> Messages = new List<Message>();
        }
    }
}
