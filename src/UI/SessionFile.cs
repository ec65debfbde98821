/*
 * Captures the live test window as a SessionData object. It writes that object to an encrypted,
 * line-based .pgs file and reads such files back into the same shape. FromForm copies the asked
 * questions, button presses and every recorded sample out of the running test, or returns the
 * session already loaded from disk. SessionFile.Write builds [session] key=value lines followed by
 * comma-separated [questions], [events] and [samples] grids, encrypts that text and stores it
 * after a plain banner. Read decrypts from the position SessionCrypto.IndexOfMagic reports, or
 * takes the file as plain text when it reports none, and Parse routes each line to the reader for
 * its current section. Results and counts are computed from the lists on demand, so the counts
 * written to the file are recomputed after loading rather than read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// One question as it will be printed on the report.
    /// </summary>
    public class SessionQuestion
    {
        /// <summary>
        /// Relevant marks an exam question; false means a control question, which FromForm always
        /// gives a Result of None.
        /// </summary>
        public bool Relevant, AnswerYes;
        public SessionResult Result;
        public bool BodyLanguage, Buzzer;
        /// <summary>
        /// Indexes into SessionData.Samples for when the question started, was answered and ended.
        /// FromForm copies them from the test's data indices, and Samples is filled from that same
        /// data list in the same order.
        /// </summary>
        public int StartSample, AnsweredSample, EndSample;
        /// <summary>
        /// The examiner's own call on this question, when they changed it.
        /// Empty when they accepted the computer's.
        /// </summary>
        public SessionResult? ExaminerResult;
        /// <summary>
        /// Both may hold line breaks; the writer escapes them so each question stays on one grid
        /// row.
        /// </summary>
        public string Question = "";
        public string Notes = "";

        /// <summary>
        /// Face-checker readings for this question: its call, the peak
        /// reading, the blink count, the tells found, whether there was any
        /// data, and the four channel readings.
        /// </summary>
        public SessionResult FacialResult;
        /// <summary>
        /// Written to the file as a whole number, so the fraction is dropped: a peak of 7.9 reads
        /// back as 7.
        /// </summary>
        public float FacialPeak;
        public int FacialBlinks;
        public string FacialTells = "";
        public bool FacialHasData;
        /// <summary>
        /// Written with at most three decimals ("0.###"), so 0.12345 reads back as 0.123.
        /// </summary>
        public float FacialGaze, FacialTension, FacialEyes, FacialBrow;

        /// <summary>
        /// What the report prints for this question: the examiner's call if
        /// they overrode the computer's, otherwise the computer's call.
        /// </summary>
        public SessionResult EffectiveResult { get { return ExaminerResult.HasValue ? ExaminerResult.Value : Result; } }
    }

    /// <summary>
    /// A button press during the test.
    /// </summary>
    public class SessionEvent
    {
        /// <summary>
        /// False means a buzzer press; BodyCount and BuzzerCount split every event on this flag
        /// alone.
        /// </summary>
        public bool BodyLanguage;
        /// <summary>
        /// Index of the recorded sample at the press; TimeMs is that sample's active time, or 0
        /// when the index lies outside the recorded data.
        /// </summary>
        public int Sample;
        public long TimeMs;
    }

    /// <summary>
    /// Everything needed to show the finished test and print it again later:
    /// the examiner and subject details, every question asked with its
    /// answer and result, every button press, and the complete recorded
    /// wave so the chart can be redrawn.
    /// </summary>
    public class SessionData
    {
        /// <summary>
        /// Saved is filled from the file's "saved" key on reading, but Write stamps that key with
        /// the current time, not with this field.
        /// </summary>
        public DateTime Saved = DateTime.Now;
        public DateTime Started = DateTime.Now;
        public string AppVersion = "";
        /// <summary>
        /// Null until the session has been saved or opened; PromptAndSave uses it to choose the
        /// dialog's starting folder and name.
        /// </summary>
        public string FilePath;

        /// <summary>
        /// When true, subject, case and gender are not taken from the game info, and gender and
        /// result counts are not written.
        /// </summary>
        public bool OpenInterrogation;
        public string Case = "";
        public string Subject = "";
        public bool Male = true;
        /// <summary>
        /// Written as "Military" for 0 and "Police" for any other value, and read back as 1 for
        /// "Police" and 0 otherwise.
        /// </summary>
        public int Language;
        public int Device;
        /// <summary>
        /// 500 is only the starting value; a pollMs key that fails to parse sets it to 0, because
        /// TryParse clears its out value on failure.
        /// </summary>
        public int PollMs = 500;
        public int DurationSec;
        public bool MovieMode;

        public string FinalNotes = "";

        /// <summary>
        /// Samples holds the full wave for redrawing the chart; Parse refuses a file where it ends
        /// up empty.
        /// </summary>
        public List<SessionQuestion> Questions = new List<SessionQuestion>();
        public List<SessionEvent> Events = new List<SessionEvent>();
        public List<SessionSample> Samples = new List<SessionSample>();

        /// <summary>
        /// Report number saved in the file.
        /// </summary>
        public string ReportId = "";
        /// <summary>
        /// "Completed By" on the report.
        /// </summary>
        public string ExaminerName = "";
        /// <summary>
        /// Examiner-stated overall conclusion (null = not set). When set, this
        /// overrides the Q-data aggregate in <see cref="FinalOverall"/>.
        /// </summary>
        public SessionResult? ExaminerOverall;
        /// <summary>
        /// True once the report has been issued.
        /// </summary>
        public bool Issued;
        /// <summary>Question edits made.</summary>
        public int EditCount;

        /// <summary>
        /// Whether the face checker ran, with its snapshots and summary.
        /// </summary>
        public bool FaceUsed;
        public byte[] FaceSnapshot;
        public byte[] FaceSnapshot2;
        public string FaceTellsSummary = "";

        /// <summary>
        /// Each event counts toward exactly one of these two totals, so BodyCount + BuzzerCount
        /// equals Events.Count.
        /// </summary>
        public int BodyCount { get { var n = 0; foreach (var e in Events) if (e.BodyLanguage) n++; return n; } }
        public int BuzzerCount { get { var n = 0; foreach (var e in Events) if (!e.BodyLanguage) n++; return n; } }

        /// <summary>
        /// Counts relevant questions whose effective call equals r; control questions never count.
        /// Example: two relevant questions, one Truthful and one the examiner moved from Truthful
        /// to Deceptive, give Count(Truthful) = 1 and Count(Deceptive) = 1.
        /// </summary>
        public int Count(SessionResult r)
        {
            var n = 0;
            foreach (var q in Questions) if (q.Relevant && q.EffectiveResult == r) n++;
            return n;
        }

        /// <summary>
        /// Roll-up of the relevant questions: any Deceptive wins, then any
        /// Inconclusive, then Truthful, else no call. Ignores ExaminerOverall.
        /// </summary>
        public SessionResult Overall
        {
            get
            {
                // Precedence, not majority: nine Truthful and one Inconclusive give Inconclusive,
                // and a single Deceptive gives Deceptive. None results only when no relevant
                // question carries any of the three calls.
                var t = Count(SessionResult.Truthful);
                var d = Count(SessionResult.Deceptive);
                var i = Count(SessionResult.Inconclusive);
                if (d > 0) return SessionResult.Deceptive;
                if (i > 0) return SessionResult.Inconclusive;
                if (t > 0) return SessionResult.Truthful;
                return SessionResult.None;
            }
        }

        /// <summary>
        /// The overall finding: examiner override when set, otherwise
        /// <see cref="Overall"/> from Q data.
        /// </summary>
        public SessionResult FinalOverall
        {
            // None can itself be the examiner's stated call; only a null ExaminerOverall falls
            // back to the roll-up.
            get { return ExaminerOverall != null ? ExaminerOverall.Value : Overall; }
        }

        /// <summary>
        /// Overall from per-question computer calls only (examiner overrides
        /// ignored).
        /// </summary>
        public SessionResult ComputerOverall
        {
            get
            {
                // Same precedence as Overall, but reads each question's Result directly, so
                // comparing it with Overall shows whether examiner overrides changed the outcome.
                var t = 0; var d = 0; var i = 0;
                foreach (var q in Questions)
                {
                    if (!q.Relevant) continue;
                    if (q.Result == SessionResult.Deceptive) d++;
                    else if (q.Result == SessionResult.Inconclusive) i++;
                    else if (q.Result == SessionResult.Truthful) t++;
                }
                if (d > 0) return SessionResult.Deceptive;
                if (i > 0) return SessionResult.Inconclusive;
                if (t > 0) return SessionResult.Truthful;
                return SessionResult.None;
            }
        }

        /// <summary>
        /// Snapshot of the open test window as it stands right now.
        /// </summary>
        public static SessionData FromForm(PolygraphForm form)
        {
            // A session opened from disk is returned as the same object rather than rebuilt from
            // the live test, so changes made to the result also change the loaded session.
            if (form.LoadedSession != null) return form.LoadedSession;

            var myTest = Form1.myPolygraph;
            var data = form.ExamData;
            var info = Form1.gameInfo;

            var s = new SessionData();
            s.OpenInterrogation = form.bOpenExam;
            s.AppVersion = Application.ProductVersion;
            s.Language = (int)Form1.localized.mLanguage;
            // Only an exam takes case, subject and gender; an open interrogation keeps the
            // defaults of empty strings and Male true.
            if (!form.bOpenExam && info != null)
            {
                s.Case = info.sCase ?? "";
                s.Subject = info.sSubject ?? "";
                s.Male = info.bIsMale;
            }
            s.Device = myTest != null ? myTest.nDeviceConnectedIndex : 0;
            s.PollMs = swPolyGraph.PollIntervalMs;
            s.DurationSec = (int)form.ExamElapsed.TotalSeconds;
            s.Started = form.StartedAt;
            s.MovieMode = Form1.bMovieMode;

            if (data != null && data.QData != null)
            {
                foreach (var r in data.QData)
                {
                    // Only control and exam questions that were actually asked become rows; other
                    // types and unasked questions are dropped, so there can be fewer rows than
                    // QData entries.
                    if (r.qType != swExamDatum.QType.Q_CONTROL && r.qType != swExamDatum.QType.Q_EXAM) continue;
                    if (!r.bQuestionAsked) continue;
                    var q = new SessionQuestion();
                    q.Relevant = r.qType == swExamDatum.QType.Q_EXAM;
                    q.Question = StripRead(r.sQuestion);
                    q.AnswerYes = r.bResponse;
                    // Controls get None whatever the test computed. A relevant question maps
                    // TRUTH, LIE and UNKNOWN to Truthful, Deceptive and Inconclusive, and anything
                    // else to None.
                    q.Result = !q.Relevant ? SessionResult.None
                             : r.QuestionResult == swExamDatum.TRUTHLIE.TRUTH ? SessionResult.Truthful
                             : r.QuestionResult == swExamDatum.TRUTHLIE.LIE ? SessionResult.Deceptive
                             : r.QuestionResult == swExamDatum.TRUTHLIE.UNKNOWN ? SessionResult.Inconclusive
                             : SessionResult.None;
                    q.BodyLanguage = r.bBadBodyLanguage;
                    q.Buzzer = r.bBuzzer;
                    q.StartSample = r.nDataStartIndex;
                    q.AnsweredSample = r.nDataAnsweredIndex;
                    q.EndSample = r.nDataEndIndex;
                    s.Questions.Add(q);
                }
            }

            if (myTest != null)
            {
                foreach (var e in myTest.events)
                {
                    var ev = new SessionEvent();
                    ev.BodyLanguage = e.type == swExamEventType.BadBodyLanguage;
                    ev.Sample = e.nDataIndex;
                    // Guarded lookup: an event whose sample index is negative or past the end of
                    // the data gets time 0 instead of throwing.
                    ev.TimeMs = e.nDataIndex >= 0 && e.nDataIndex < myTest.data.Count
                              ? (long)myTest.data[e.nDataIndex].tActive : 0;
                    s.Events.Add(ev);
                }

                // Copied one for one in the test's order, so the question and event sample indices
                // above point into this list.
                for (int i = 0; i < myTest.data.Count; i++)
                {
                    var d = myTest.data[i];
                    s.Samples.Add(new SessionSample
                    {
                        TimeMs = (long)d.tActive,
                        Pulse = d.nPulse,
                        Skin = d.nSkin,
                        Breath = d.nBreath,
                        Boost = d.movieBoost
                    });
                }
            }

            // Attach the face checker's readings, if it ran.
            FaceSessionLog.Attach(s);
            return s;
        }

        /// <summary>
        /// Question text without the localized "Read: " prefix.
        /// </summary>
        public static string StripRead(string q)
        {
            q = q ?? "";
            // Any failure while building the prefix, such as a language index outside the array,
            // is swallowed and the text comes back as it was.
            try
            {
                // The prefix is the current language's word plus ": ". With "Read: " as the
                // prefix, "Read: Were you there?" becomes "Were you there?", and text without the
                // prefix is returned unchanged.
                var prefix = Form1.localized.Read_Array[(int)Form1.localized.mLanguage] + ": ";
                if (q.StartsWith(prefix)) q = q.Substring(prefix.Length);
            }
            catch { }
            return q;
        }
    }

    /// <summary>
    /// The .pgs session format and where the app keeps and finds them.
    ///
    /// A line-based text format with a [section] header before each block,
    /// encrypted on disk behind a plain banner. Values never contain a raw
    /// newline: they are written with a literal "\n" escape. Grids
    /// (questions, events, samples) are comma-separated with a column
    /// header at the head of each section.
    /// </summary>
    public static class SessionFile
    {
        /// <summary>
        /// Extension has no dot, as SaveFileDialog.DefaultExt expects. Filter lists sessions first,
        /// so both dialogs open showing .pgs files.
        /// </summary>
        public const string Extension = "pgs";
        public const string Filter = "USB Polygraph session (*.pgs)|*.pgs|All files (*.*)|*.*";

        /// <summary>
        /// Every number and date is written and parsed with the invariant culture, so a file saved
        /// under a comma-decimal locale reads back anywhere and its decimals never add commas to
        /// the grids.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string DefaultFolder()
        {
            // A remembered folder is used only while it still exists. Otherwise a "USB Polygraph
            // Sessions" folder under Documents is created, which does nothing if it already
            // exists, and if that fails Documents itself is returned.
            var remembered = swSettings.Get("SessionsFolder", "");
            if (remembered.Length > 0 && Directory.Exists(remembered)) return remembered;
            try
            {
                var f = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                    "USB Polygraph Sessions");
                Directory.CreateDirectory(f);
                return f;
            }
            catch
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
        }

        public static void RememberFolder(string file)
        {
            // A failure to store the setting is ignored, so remembering the folder can never fail
            // a save or open.
            try { swSettings.Set("SessionsFolder", Path.GetDirectoryName(file)); } catch { }
        }

        /// <summary>
        /// Turn an examiner's free text into something safe to put in a
        /// Windows file name: characters not allowed in file names become spaces.
        /// </summary>
        public static string SafeName(string name, int max)
        {
            // Example: "a/b cd" with max 4 becomes "a b cd", is cut to "a b " and trimmed to "a
            // b"; the second Trim drops a space left at the cut. The result may be empty.
            foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, ' ');
            name = name.Trim();
            return name.Length <= max ? name : name.Substring(0, max).Trim();
        }

        public static string DefaultFileName(SessionData s)
        {
            var parts = new List<string>();
            // The start time comes first as year-month-day and hours-minutes with no colon, so it
            // passes SafeName unchanged. An exam gives "stamp - subject - case", skipping empty
            // parts, and an open interrogation uses the localized OPEN_EXAM_FILE text instead; the
            // whole name is capped at 90 characters.
            parts.Add(s.Started.ToString("yyyy-MM-dd HHmm", Inv));
            if (!s.OpenInterrogation)
            {
                if (s.Subject.Length > 0) parts.Add(s.Subject);
                if (s.Case.Length > 0) parts.Add(s.Case);
            }
            else
            {
                parts.Add(UiText.T("OPEN_EXAM_FILE"));
            }
            return SafeName(string.Join(" - ", parts.ToArray()), 90);
        }

        /// <summary>
        /// Save As. Returns false when the examiner cancelled, which is not
        /// an error.
        /// </summary>
        public static bool PromptAndSave(IWin32Window owner, SessionData s)
        {
            using (var dlg = new SaveFileDialog())
            {
                dlg.Title = UiText.T("SAVE_SESSION");
                dlg.Filter = Filter;
                dlg.DefaultExt = Extension;
                dlg.AddExtension = true;
                // A session already saved reopens the dialog on its own folder and name, so Save
                // As defaults to overwriting it. A new one starts in DefaultFolder with
                // DefaultFileName, and AddExtension appends .pgs when the typed name has none.
                dlg.InitialDirectory = s.FilePath != null ? Path.GetDirectoryName(s.FilePath) : DefaultFolder();
                dlg.FileName = s.FilePath != null ? Path.GetFileName(s.FilePath) : DefaultFileName(s);
                if (dlg.ShowDialog(owner) != DialogResult.OK) return false;
                // SaveTo reports its own failures, so false here means either a cancel or a failed
                // write the examiner has already been shown.
                return SaveTo(owner, s, dlg.FileName);
            }
        }

        public static bool SaveTo(IWin32Window owner, SessionData s, string path)
        {
            try
            {
                // FilePath and the remembered folder change only after Write succeeds, so a failed
                // save leaves the session pointing at its previous file. Any exception is logged
                // and shown with the localized message plus the exception text.
                Write(path, s);
                s.FilePath = path;
                RememberFolder(path);
                return true;
            }
            catch (Exception ex)
            {
                swLog.Error("SessionFile.Save", ex);
                MessageBox.Show(owner, UiText.T("SAVE_FAILED") + "\n\n" + ex.Message,
                    "USB Polygraph", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        public static SessionData PromptAndOpen(IWin32Window owner)
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = UiText.T("OPEN_SESSION");
                dlg.Filter = Filter;
                dlg.InitialDirectory = DefaultFolder();
                // Returns null both on cancel and on a failed read that has already been shown, so
                // callers only need to check for null. Parse errors carry the offending line
                // number, and the folder is remembered only after a successful read.
                if (dlg.ShowDialog(owner) != DialogResult.OK) return null;
                try
                {
                    var s = Read(dlg.FileName);
                    RememberFolder(dlg.FileName);
                    return s;
                }
                catch (Exception ex)
                {
                    swLog.Error("SessionFile.Open", ex);
                    MessageBox.Show(owner, UiText.T("OPEN_FAILED") + "\n\n" + ex.Message,
                        "USB Polygraph", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
            }
        }

        // Plain bytes ahead of the ciphertext, so the first few bytes of a
        // session file say what it is.
        static readonly byte[] Banner = Encoding.ASCII.GetBytes(
            "usbpolygraph by Lee\r\nfile format 1.0\r\n\r\n");

        public static void Write(string path, SessionData s)
        {
            // The whole file is built as text before anything touches disk, so a formatting
            // failure writes nothing. The two "#" header lines are skipped by Parse.
            var body = new StringBuilder();
            body.AppendLine("# usbpolygraph by Lee");
            body.AppendLine("# file format 1.0");
            body.AppendLine("[session]");
            // format, fileVersion, meta and samples are written but readKey ignores them. It also
            // ignores the result and press counts below, which are recomputed from the lists after
            // loading.
            kv(body, "format", "1");
            kv(body, "fileVersion", "1.0");
            kv(body, "meta", "usbpolygraph by Lee");
            kv(body, "app", s.AppVersion);
            kv(body, "saved", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", Inv));
            kv(body, "started", s.Started.ToString("yyyy-MM-ddTHH:mm:ss", Inv));
            kv(body, "mode", s.OpenInterrogation ? "interrogation" : "exam");
            kv(body, "language", s.Language.ToString(Inv));
            kv(body, "case", s.Case);
            kv(body, "subject", s.Subject);
            // Gender and the three result counts are written only for exams; when reading, a
            // missing gender leaves Male true.
            if (!s.OpenInterrogation) kv(body, "gender", s.Male ? "M" : "F");
            kv(body, "device", s.Device == 0 ? "Military" : "Police");
            kv(body, "pollMs", s.PollMs.ToString(Inv));
            kv(body, "durationSec", s.DurationSec.ToString(Inv));
            kv(body, "movieMode", s.MovieMode ? "1" : "0");
            kv(body, "samples", s.Samples.Count.ToString(Inv));
            if (!s.OpenInterrogation)
            {
                kv(body, "truthful", s.Count(SessionResult.Truthful).ToString(Inv));
                kv(body, "deceptive", s.Count(SessionResult.Deceptive).ToString(Inv));
                kv(body, "inconclusive", s.Count(SessionResult.Inconclusive).ToString(Inv));
            }
            kv(body, "bodyLanguage", s.BodyCount.ToString(Inv));
            kv(body, "buzzer", s.BuzzerCount.ToString(Inv));

            // Optional keys are left out at their default values, and readKey then leaves the
            // matching fields at their defaults, so leaving them out reads back the same.
            // finalNotes is always written, even when empty.
            if (s.ReportId.Length > 0) kv(body, "reportId", s.ReportId);
            if (s.Issued) kv(body, "issued", "1");
            if (s.EditCount > 0) kv(body, "editCount", s.EditCount.ToString(Inv));
            if (s.ExaminerName.Length > 0) kv(body, "examinerName", s.ExaminerName);
            kv(body, "finalNotes", s.FinalNotes);
            // Only a set override is written. Its token may be "none", which reads back as an
            // override to None rather than as no override.
            if (s.ExaminerOverall != null)
                kv(body, "examinerOverall", overallToken(s.ExaminerOverall.Value));
            // Each snapshot is stored as Base64 on a single line, and only when the face checker
            // ran and the array is non-empty.
            if (s.FaceUsed)
            {
                kv(body, "faceUsed", "1");
                if (s.FaceSnapshot != null && s.FaceSnapshot.Length > 0)
                    kv(body, "faceSnapshot", Convert.ToBase64String(s.FaceSnapshot));
                if (s.FaceSnapshot2 != null && s.FaceSnapshot2.Length > 0)
                    kv(body, "faceSnapshot2", Convert.ToBase64String(s.FaceSnapshot2));
                if (s.FaceTellsSummary.Length > 0)
                    kv(body, "faceTellsSummary", s.FaceTellsSummary);
            }

            body.AppendLine();
            body.AppendLine("[questions]");
            // Face columns are added only when FaceUsed, so every question row has either 11 or 20
            // fields; readQuestion decides what to read from the field count.
            body.AppendLine("type,question,answer,result,bodyLanguage,buzzer,startSample,answeredSample,endSample,notes,examinerResult"
                + (s.FaceUsed ? ",facialResult,facialPeak,facialBlinks,facialTells,facialHasData,facialGaze,facialTension,facialEyes,facialBrow" : ""));
            foreach (var q in s.Questions)
            {
                // Text fields go through csv, so commas, quotes and line breaks in them cannot
                // shift the columns. The result column uses resultText, which leaves None as an
                // empty field, while examinerResult uses overallToken and stays blank only when
                // there is no override.
                body.Append(q.Relevant ? "relevant" : "control").Append(',')
                    .Append(csv(q.Question)).Append(',')
                    .Append(q.AnswerYes ? "yes" : "no").Append(',')
                    .Append(resultText(q.Result)).Append(',')
                    .Append(q.BodyLanguage ? "1" : "0").Append(',')
                    .Append(q.Buzzer ? "1" : "0").Append(',')
                    .Append(q.StartSample.ToString(Inv)).Append(',')
                    .Append(q.AnsweredSample.ToString(Inv)).Append(',')
                    .Append(q.EndSample.ToString(Inv)).Append(',')
                    .Append(csv(q.Notes)).Append(',')
                    .Append(q.ExaminerResult != null ? overallToken(q.ExaminerResult.Value) : "");
                // Facial calls use overallToken, so None is written as "none" here.
                if (s.FaceUsed)
                    body.Append(',').Append(overallToken(q.FacialResult)).Append(',')
                        .Append(((int)q.FacialPeak).ToString(Inv)).Append(',')
                        .Append(q.FacialBlinks.ToString(Inv)).Append(',')
                        .Append(csv(q.FacialTells)).Append(',')
                        .Append(q.FacialHasData ? "1" : "0").Append(',')
                        .Append(q.FacialGaze.ToString("0.###", Inv)).Append(',')
                        .Append(q.FacialTension.ToString("0.###", Inv)).Append(',')
                        .Append(q.FacialEyes.ToString("0.###", Inv)).Append(',')
                        .Append(q.FacialBrow.ToString("0.###", Inv));
                body.AppendLine();
            }

            body.AppendLine();
            body.AppendLine("[events]");
            body.AppendLine("type,sample,timeMs");
            // The press type is written as a word; any word other than "bodyLanguage" reads back
            // as a buzzer press.
            foreach (var e in s.Events)
                body.Append(e.BodyLanguage ? "bodyLanguage" : "buzzer").Append(',')
                    .Append(e.Sample.ToString(Inv)).Append(',')
                    .Append(e.TimeMs.ToString(Inv)).AppendLine();

            body.AppendLine();
            body.AppendLine("[samples]");
            // Sample rows have five columns, or seven with face data. The boost keeps three
            // decimals and Face keeps one, so 3.14 is stored as 3.1.
            body.AppendLine("timeMs,pulse,skin,breath,stressBoost" + (s.FaceUsed ? ",face,faceBlink" : ""));
            foreach (var d in s.Samples)
            {
                body.Append(d.TimeMs.ToString(Inv)).Append(',')
                    .Append(d.Pulse.ToString(Inv)).Append(',')
                    .Append(d.Skin.ToString(Inv)).Append(',')
                    .Append(d.Breath.ToString(Inv)).Append(',')
                    .Append(d.Boost.ToString("0.###", Inv));
                if (s.FaceUsed)
                    body.Append(',').Append(d.Face.ToString("0.#", Inv)).Append(',')
                        .Append(d.FaceBlink ? "1" : "0");
                body.AppendLine();
            }

            // Write next to the target first, then swap it in, so a failed
            // save can never cost the examiner the file they had open.
            var tmp = path + ".tmp";
            // Encrypted, with a leading banner that says what this file is.
            var plain = body.ToString();
            // The ciphertext follows the banner. Read decrypts from the position
            // SessionCrypto.IndexOfMagic reports, not from the start of the file.
            var cipher = SessionCrypto.Encrypt(plain);
            var wrapped = new byte[Banner.Length + cipher.Length];
            Buffer.BlockCopy(Banner, 0, wrapped, 0, Banner.Length);
            Buffer.BlockCopy(cipher, 0, wrapped, Banner.Length, cipher.Length);
            File.WriteAllBytes(tmp, wrapped);
            // File.Move throws when the destination exists, so the old file is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        public static SessionData Read(string path)
        {
            var raw = File.ReadAllBytes(path);
            // A non-negative start means the encrypted form was found, and any bytes before it,
            // such as the banner, are cut off before decryption. Otherwise the file is read as
            // UTF-8 text lines, and Parse then clears any report ID it held.
            int start = SessionCrypto.IndexOfMagic(raw);
            bool signed = start >= 0;
            if (signed)
            {
                var trimmed = raw;
                if (start > 0)
                {
                    trimmed = new byte[raw.Length - start];
                    Buffer.BlockCopy(raw, start, trimmed, 0, trimmed.Length);
                }
                return Parse(SplitLines(SessionCrypto.Decrypt(trimmed)), path, signed);
            }
            return Parse(File.ReadAllLines(path, Encoding.UTF8), path, signed);
        }

        static string[] SplitLines(string text)
        {
            return (text ?? "").Replace("\r\n", "\n").Replace("\r", "\n")
                .Split(new[] { '\n' });
        }

        static SessionData Parse(IEnumerable<string> lines, string path, bool trustReportId)
        {
            var s = new SessionData();
            s.FilePath = path;
            // Holds the most recent [name] header. Lines before any header, or inside an unknown
            // section, fall through the switch and are ignored.
            string section = "";
            bool skip = false;
            // Counts every line, blank and comment lines included, so an error names the line's
            // real position in the text.
            int lineNo = 0;
            bool sawSession = false;
            foreach (var raw in lines)
            {
                lineNo++;
                var line = (raw ?? "").TrimEnd('\r');
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Header names are trimmed and lower-cased, so "[ Questions ]" is accepted.
                    section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                    // Every section but [session] starts with a column header row.
                    skip = section != "session";
                    if (section == "session") sawSession = true;
                    continue;
                }
                // The column row is never checked: the first content line after a grid header is
                // dropped, whatever it holds.
                if (skip) { skip = false; continue; }
                try
                {
                    switch (section)
                    {
                        case "session": readKey(s, line); break;
                        case "questions": readQuestion(s, line); break;
                        case "events": readEvent(s, line); break;
                        case "samples": readSample(s, line); break;
                    }
                }
                catch (Exception ex)
                {
                    // An error from any row reader stops the whole read and is rethrown with its
                    // line number; PromptAndOpen shows this message.
                    throw new InvalidDataException("Line " + lineNo + ": " + ex.Message);
                }
            }
            // A file with no [session] section, or with no samples, is refused, so an empty file
            // never opens as a session.
            if (!sawSession) throw new InvalidDataException(UiText.T("NOT_A_SESSION"));
            if (s.Samples.Count == 0) throw new InvalidDataException(UiText.T("SESSION_NO_DATA"));
            // Only an encrypted file keeps its report ID.
            if (!trustReportId) s.ReportId = "";
            return s;
        }

        static void readKey(SessionData s, string line)
        {
            // Lines with no '=' or starting with it are skipped, as are unknown keys. Only the key
            // is trimmed; the value keeps its surrounding spaces and is unescaped, so "\n" becomes
            // a line break.
            int eq = line.IndexOf('=');
            if (eq <= 0) return;
            var k = line.Substring(0, eq).Trim();
            var v = unescape(line.Substring(eq + 1));
            switch (k)
            {
                case "app": s.AppVersion = v; break;
                // Dates are parsed with the invariant culture; an unparseable value leaves the
                // time at which the object was created.
                case "saved": DateTime t1; if (DateTime.TryParse(v, Inv, DateTimeStyles.None, out t1)) s.Saved = t1; break;
                case "started": DateTime t2; if (DateTime.TryParse(v, Inv, DateTimeStyles.None, out t2)) s.Started = t2; break;
                case "mode": s.OpenInterrogation = v == "interrogation"; break;
                // TryParse sets the field to 0 on failure, not back to its default.
                case "language": int.TryParse(v, NumberStyles.Integer, Inv, out s.Language); break;
                case "case": s.Case = v; break;
                case "subject": s.Subject = v; break;
                // Anything but "F" means male, which pairs with Write's "M" and "F".
                case "gender": s.Male = v != "F"; break;
                case "device": s.Device = v == "Police" ? 1 : 0; break;
                case "pollMs": int.TryParse(v, NumberStyles.Integer, Inv, out s.PollMs); break;
                case "durationSec": int.TryParse(v, NumberStyles.Integer, Inv, out s.DurationSec); break;
                case "movieMode": s.MovieMode = v == "1"; break;
                case "reportId": s.ReportId = v; break;
                case "issued": s.Issued = v == "1"; break;
                case "editCount": int.TryParse(v, NumberStyles.Integer, Inv, out s.EditCount); break;
                case "examinerName": s.ExaminerName = v; break;
                case "finalNotes": s.FinalNotes = v; break;
                case "examinerOverall": s.ExaminerOverall = parseOverall(v); break;
                case "faceUsed": s.FaceUsed = v == "1"; break;
                // Bad Base64 leaves the snapshot null instead of failing the read.
                case "faceSnapshot": try { s.FaceSnapshot = Convert.FromBase64String(v); } catch { } break;
                case "faceSnapshot2": try { s.FaceSnapshot2 = Convert.FromBase64String(v); } catch { } break;
                case "faceTellsSummary": s.FaceTellsSummary = v; break;
            }
        }

        static void readQuestion(SessionData s, string line)
        {
            // The first nine fields are required, and the three sample indices must be valid
            // integers or the line fails. Text fields are unescaped after splitting because csv
            // escaped them before quoting.
            var f = splitCsv(line);
            if (f.Count < 9) throw new InvalidDataException("question row has " + f.Count + " fields");
            var q = new SessionQuestion();
            q.Relevant = f[0] == "relevant";
            q.Question = unescape(f[1]);
            q.AnswerYes = f[2] == "yes";
            q.Result = f[3] == "truthful" ? SessionResult.Truthful
                     : f[3] == "deceptive" ? SessionResult.Deceptive
                     : f[3] == "inconclusive" ? SessionResult.Inconclusive
                     : SessionResult.None;
            q.BodyLanguage = f[4] == "1";
            q.Buzzer = f[5] == "1";
            q.StartSample = int.Parse(f[6], Inv);
            q.AnsweredSample = int.Parse(f[7], Inv);
            q.EndSample = int.Parse(f[8], Inv);
            // Newer files add notes and an examiner override; older ones stop
            // at nine fields. Both are read here so neither breaks.
            q.Notes = f.Count > 9 ? unescape(f[9]) : "";
            // A blank override field parses to null, meaning no override, while "none" gives an
            // override to None.
            q.ExaminerResult = f.Count > 10 ? parseOverall(f[10]) : (SessionResult?)null;
            // An 11-field row has no face data and a 20-field row has all of it; with 16 to 19
            // fields only the first five facial values are read. An unknown facial token becomes
            // the enum's default value, and unparseable numbers become 0.
            if (f.Count > 15)
            {
                q.FacialResult = parseOverall(f[11]).GetValueOrDefault();
                float.TryParse(f[12], NumberStyles.Float, Inv, out q.FacialPeak);
                int.TryParse(f[13], NumberStyles.Integer, Inv, out q.FacialBlinks);
                q.FacialTells = unescape(f[14]);
                q.FacialHasData = f[15] == "1";
                if (f.Count > 19)
                {
                    float.TryParse(f[16], NumberStyles.Float, Inv, out q.FacialGaze);
                    float.TryParse(f[17], NumberStyles.Float, Inv, out q.FacialTension);
                    float.TryParse(f[18], NumberStyles.Float, Inv, out q.FacialEyes);
                    float.TryParse(f[19], NumberStyles.Float, Inv, out q.FacialBrow);
                }
            }
            s.Questions.Add(q);
        }

        static void readEvent(SessionData s, string line)
        {
            // Rows with fewer than two fields are ignored. A bad sample index fails the line,
            // while a bad time leaves 0.
            var f = splitCsv(line);
            if (f.Count < 2) return;
            var e = new SessionEvent();
            e.BodyLanguage = f[0] == "bodyLanguage";
            e.Sample = int.Parse(f[1], Inv);
            if (f.Count > 2) long.TryParse(f[2], NumberStyles.Integer, Inv, out e.TimeMs);
            s.Events.Add(e);
        }

        static void readSample(SessionData s, string line)
        {
            // Sample rows hold only numbers and 0/1 flags, so a plain split is enough. Rows with
            // fewer than four fields are ignored, the first four values must parse, and a bad
            // value in the optional columns becomes 0.
            var f = line.Split(',');
            if (f.Length < 4) return;
            var d = new SessionSample();
            d.TimeMs = long.Parse(f[0], Inv);
            d.Pulse = int.Parse(f[1], Inv);
            d.Skin = int.Parse(f[2], Inv);
            d.Breath = int.Parse(f[3], Inv);
            if (f.Length > 4) float.TryParse(f[4], NumberStyles.Float, Inv, out d.Boost);
            if (f.Length > 5) float.TryParse(f[5], NumberStyles.Float, Inv, out d.Face);
            if (f.Length > 6) d.FaceBlink = f[6] == "1";
            s.Samples.Add(d);
        }

        // "none" is written as its own token rather than a blank field.
        static string overallToken(SessionResult r)
        {
            // Used for examiner overrides and facial calls, where "none" has to be told apart from
            // a blank field that means no override.
            switch (r)
            {
                case SessionResult.Truthful: return "truthful";
                case SessionResult.Deceptive: return "deceptive";
                case SessionResult.Inconclusive: return "inconclusive";
            }
            return "none";
        }

        static SessionResult? parseOverall(string v)
        {
            // Case and surrounding spaces are ignored, so " Deceptive" reads as Deceptive; any
            // other text, including a blank, gives null.
            switch ((v ?? "").Trim().ToLowerInvariant())
            {
                case "truthful": return SessionResult.Truthful;
                case "deceptive": return SessionResult.Deceptive;
                case "inconclusive": return SessionResult.Inconclusive;
                case "none": return SessionResult.None;
                default: return null; // blank = no override recorded
            }
        }

        static string resultText(SessionResult r)
        {
            // None and any other value give an empty field, which readQuestion maps back to None.
            switch (r)
            {
                case SessionResult.Truthful: return "truthful";
                case SessionResult.Deceptive: return "deceptive";
                case SessionResult.Inconclusive: return "inconclusive";
                default: return "";
            }
        }

        // One line per value. A literal newline in a note or in the read
        // would otherwise start a new line and corrupt everything after it.
        static void kv(StringBuilder sb, string k, string v)
        {
            // Only the value is escaped; the key is written as it stands, so keys must not contain
            // '=' or a line break.
            sb.Append(k).Append('=').AppendLine(escape(v));
        }

        static string escape(string s)
        {
            // Backslashes are doubled first, so a typed backslash followed by n is not later read
            // as a line break: the text a\nb is written as a\\nb and unescaped back to a\nb. Every
            // kind of line break becomes LF before turning into \n, so a lone CR reads back as
            // CRLF.
            return (s ?? "").Replace("\\", "\\\\").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\\n");
        }

        static string unescape(string s)
        {
            // A string with no backslash comes back unchanged. Otherwise each backslash makes the
            // next character literal, except n, which becomes CRLF; a backslash at the very end is
            // kept.
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[++i];
                    sb.Append(n == 'n' ? "\r\n" : n.ToString());
                }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        // Minimal CSV: quote only when needed, double the quotes.
        static string csv(string s)
        {
            // Escaping first means no raw line break ever reaches a quoted field. Fields are
            // quoted only when they hold a comma or quote: say "hi", ok is written as "say ""hi"",
            // ok".
            s = escape(s);
            if (s.IndexOfAny(new[] { ',', '"' }) >= 0)
                s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        static List<string> splitCsv(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            // Reverses csv. Inside quotes, a doubled quote becomes one quote and commas are kept;
            // a single quote ends quoting. Outside quotes, a quote starts quoting anywhere in the
            // field, and quote marks themselves are never kept.
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                        else quoted = false;
                    }
                    else sb.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { fields.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(c);
            }
            // The last field is added after the loop, so n commas outside quotes always give n+1
            // fields, and an empty line gives one empty field.
            fields.Add(sb.ToString());
            return fields;
        }
    }
}
