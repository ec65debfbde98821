/*
 * Builds the examination report as a PDF with SkiaSharp. The static Create entry loads the
 * embedded fonts once. It then builds a per-report instance whose constructor precomputes smoothed
 * trace series from the session samples. write streams pages through an SKDocument into a
 * temporary file that replaces the target path at the end. Every page method draws into the shared
 * canvas field c, which exists only between beginPage and endPage, while page and pageCount feed
 * the "PAGE x OF n" footers, so pageCount is fixed before the first sheet opens. The pages share
 * layout primitives (text, paragraph, wrap, field, pill, paperPanel) and the chart routines
 * drawChart and drawTrace; the report id and data fingerprint are hashes over session data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using SkiaSharp;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    /// <summary>
    /// Produces the examination report as a real PDF file with SkiaSharp.
    ///
    /// Laid out as a formal case document: white paper, near-black type, oxblood marks and
    /// cyan accents. The traces keep the instrument's own colours on a dark chart, so pulse,
    /// respiration and electrodermal read the same as on screen.
    /// </summary>
    public class ReportPdf
    {
        // ------------------------------------------------------------- Palette.
        static readonly SKColor Ink      = new SKColor(0x0E, 0x1A, 0x26);  // near-black body text
        /// <summary>
        /// InkDim, InkFaint, Rule and GridLine step from dark to pale: secondary captions, control
        /// and unscored labels, panel borders and dividers, and the faint page graticule.
        /// </summary>
        static readonly SKColor InkDim   = new SKColor(0x4B, 0x5D, 0x6E);  // captions, rules
        static readonly SKColor InkFaint = new SKColor(0x8A, 0x9A, 0xA8);
        static readonly SKColor Rule     = new SKColor(0xC9, 0xD4, 0xDE);
        static readonly SKColor GridLine = new SKColor(0xED, 0xF2, 0xF6);

        /// <summary>
        /// Paper fills every page and panel; PaperTint shades alternate table rows and the face
        /// timeline background.
        /// </summary>
        static readonly SKColor Paper    = new SKColor(0xFF, 0xFF, 0xFF);
        static readonly SKColor PaperTint = new SKColor(0xF5, 0xF8, 0xFA);

        /// <summary>
        /// Navy fills table header bars and the verification block, and Navy2 colours
        /// relevant-question pills. CyanInk is the accent used on white paper, while Cyan, taken
        /// from SpyTheme, is used on dark fills and charts.
        /// </summary>
        static readonly SKColor Navy     = new SKColor(0x07, 0x11, 0x1C);
        static readonly SKColor Navy2    = new SKColor(0x0B, 0x1A, 0x29);
        static readonly SKColor CyanInk  = new SKColor(0x0E, 0x74, 0x90);
        static readonly SKColor Cyan     = SpyTheme.Cyan;

        /// <summary>
        /// Red, Green and Amber are the result inks that resultInk returns for deceptive, truthful
        /// and inconclusive. Oxblood marks section tabs, the confidential box and the report id.
        /// </summary>
        static readonly SKColor Red      = new SKColor(0xC8, 0x10, 0x2E);
        static readonly SKColor Oxblood  = new SKColor(0x7C, 0x1F, 0x17);
        static readonly SKColor Green    = new SKColor(0x0F, 0x8A, 0x5F);
        static readonly SKColor Amber    = new SKColor(0xC2, 0x78, 0x03);

        // ------------------------------------------------------------- Fonts.
        static SKTypeface fStencil, fType, fBody, fBodyBold, fTech;   // static: loaded once

        /// <summary>
        /// Loads all five typefaces once per process. Every field is assigned together, so a
        /// non-null fStencil means the others are set as well. Create calls this before building an
        /// instance, because the drawing code reads the static fields directly.
        /// </summary>
        static void loadFonts()
        {
            if (fStencil != null) return;
            fStencil  = font("Fonts.CourierPrime-Bold.ttf", "Courier New", true);
            fType     = font("Fonts.SpecialElite-Regular.ttf", "Courier New", false);
            fBody     = font("Fonts.CourierPrime-Regular.ttf", "Courier New", false);
            fBodyBold = font("Fonts.CourierPrime-Bold.ttf", "Courier New", true);
            fTech     = font("Fonts.ShareTechMono-Regular.ttf", "Consolas", false);
        }

        /// <summary>
        /// Returns a typeface built from an embedded resource. It falls back to a system family
        /// when the resource is missing, unreadable or not a font, and to SKTypeface.Default when
        /// that family cannot be resolved either. Only exceptions are logged; a missing stream or
        /// undecodable data falls through silently.
        /// </summary>
        static SKTypeface font(string resource, string fallback, bool bold)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    if (s != null)
                    {
                        // The buffer is sized from the stream length. Read may return fewer bytes
                        // than requested, so the loop keeps reading until the buffer is full or
                        // the stream reports no more data.
                        byte[] buf = new byte[s.Length];
                        int read = 0;
                        while (read < buf.Length)
                        {
                            int n = s.Read(buf, read, buf.Length - read);
                            if (n <= 0) break;
                            read += n;
                        }
                        // The bytes are copied into an SKData. A null typeface, meaning the data
                        // is not a usable font, drops through to the family fallback below.
                        SKTypeface tf = SKTypeface.FromData(SKData.CreateCopy(buf));
                        if (tf != null) return tf;
                    }
                }
            }
            catch (Exception ex) { swLog.Error("ReportPdf.font " + resource, ex); }
            // FromFamilyName can return null, so the default typeface is the last resort.
            return SKTypeface.FromFamilyName(fallback, bold ? SKFontStyle.Bold : SKFontStyle.Normal) ??
                   SKTypeface.Default;
        }

        // ------------------------------------------------------------- Report id + hashes.
        /// <summary>Short id for the report, derived from the session.</summary>
        public static string NewReportId(SessionData s)
        {
            // Hashes the start ticks, sample count, subject and case with SHA-1, plus a thinned
            // sample of the readings. The result is "UP-", the start date as yyyyMMdd, "-", then
            // six upper-case hex digits from the first three hash bytes.
            using (SHA1 sha = SHA1.Create())
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(s.Started.Ticks).Append('|').Append(s.Samples.Count).Append('|')
                  .Append(s.Subject).Append('|').Append(s.Case);
                // Mix in a little of the data itself, so two sessions recorded in the same
                // tick with the same name still end up with different ids.
                for (int i = 0; i < s.Samples.Count; i += 37)
                    sb.Append(s.Samples[i].Pulse).Append(s.Samples[i].Skin);
                // With 100 samples the loop above appends indices 0, 37 and 74. An empty session
                // appends nothing, and the id then rests on the header fields alone.
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                // BitConverter renders three bytes as "AB-CD-EF"; removing the dashes leaves the
                // six hex digits that follow the date.
                return "UP-" + s.Started.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-" +
                       BitConverter.ToString(h, 0, 3).Replace("-", "");
            }
        }

        /// <summary>Fingerprint of the raw recording, printed in the certification block.</summary>
        public static string Fingerprint(SessionData s)
        {
            // Serialises every sample as "TimeMs,Pulse,Skin,Breath;" in recording order and hashes
            // the whole string with SHA-256. Changing, reordering, adding or removing any reading
            // changes the result; Boost and Face values are not part of it.
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (SessionSample k in s.Samples)
                    sb.Append(k.TimeMs).Append(',').Append(k.Pulse).Append(',').Append(k.Skin).Append(',')
                      .Append(k.Breath).Append(';');
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                string hex = BitConverter.ToString(h).Replace("-", "");
                // Only the first 16 of the 64 hex digits are printed, as four space-separated
                // groups of four.
                return hex.Substring(0, 4) + " " + hex.Substring(4, 4) + " " + hex.Substring(8, 4) + " " +
                       hex.Substring(12, 4);
            }
        }

        // ==================================================================== Entry point.

        public static void Create(string path, SessionData session, ReportProfile profile, ReportOptions options)
        {
            // The fonts are static and must exist before write draws any text. The instance holds
            // all per-report state and is used for this one file only.
            loadFonts();
            ReportPdf r = new ReportPdf(session, profile, options);
            try { r.write(path); }
            finally { if (r.logo != null) r.logo.Dispose(); if (r.signature != null) r.signature.Dispose(); }
        }

        // ------------------------------------------------------------- State for a build.
        readonly SessionData s;
        /// <summary>
        /// p supplies agency, examiner and paper settings, and o the per-report choices: control
        /// questions, watermark, ruled empty notes and an examiner-name override. s is the recorded
        /// session; it receives a generated ReportId when it has none.
        /// </summary>
        readonly ReportProfile p;
        readonly ReportOptions o;
        readonly swPolyGraph conv = new swPolyGraph();   // for GetBreathPercent / GetSkinPercent, never connected

        float W, H;            // page size in points
        /// <summary>
        /// Page margin in points on every side; the frequent W - 84f widths are the page width less
        /// both margins.
        /// </summary>
        const float M = 42f;
        /// <summary>
        /// page is the 1-based number of the sheet being drawn and is advanced by beginPage.
        /// pageCount is set once in write, before any page starts.
        /// </summary>
        int page, pageCount;
        /// <summary>
        /// Canvas of the open page. Every drawing helper writes through it, so helpers only work
        /// between beginPage and endPage; endPage sets it back to null.
        /// </summary>
        SKCanvas c;
        /// <summary>
        /// Decoded agency logo and examiner signature. Each is null when the profile has none or
        /// the file could not be read, and every draw site checks for null.
        /// </summary>
        SKImage logo, signature;
        // The trace is drawn from smoothed, normalised series rather than the raw readings.
        readonly List<SessionQuestion> qs = new List<SessionQuestion>();
        /// <summary>
        /// Parallel to s.Samples, one value per reading. pulse is the illustrated heartbeat trace,
        /// breath and sweat are the converter's values, and rawPulse keeps the recorded pulse as a
        /// float for the BPM delta.
        /// </summary>
        float[] pulse, breath, sweat, rawPulse;
        /// <summary>
        /// Name printed as the examiner: the trimmed report option when it is given, otherwise the
        /// profile's name.
        /// </summary>
        string examiner;

        // ------------------------------------------------------------- Page framing.

        ReportPdf(SessionData session, ReportProfile profile, ReportOptions options)
        {
            // Derives everything up front so page drawing only reads. The converter receives the
            // session's device index before GetBreathPercent and GetSkinPercent are called below.
            s = session; p = profile; o = options;
            conv.nDeviceConnectedIndex = s.Device;
            // Sizes are in PDF points (1/72 inch). 595.28 × 841.89 is A4 (210 × 297 mm) and 612 ×
            // 792 is US Letter (8.5 × 11 in).
            W = p.PaperA4 ? 595.28f : 612f;    // A4 or US Letter, portrait
            H = p.PaperA4 ? 841.89f : 792f;

            // qs holds the questions that get analysis pages: relevant ones always, control ones
            // only with IncludeControl. The summary table, chart bands and facial table walk
            // s.Questions instead, so indexes into qs and into s.Questions differ whenever
            // controls are left out.
            foreach (SessionQuestion q in s.Questions)
                if (q.Relevant || o.IncludeControl) qs.Add(q);

            // A whitespace-only option counts as not given.
            examiner = string.IsNullOrWhiteSpace(o.ExaminerName) ? p.ExaminerName : o.ExaminerName.Trim();
            // The generated id is written back into the session object, so a later report built
            // from the same object keeps the same id.
            if (s.ReportId.Length == 0) s.ReportId = NewReportId(s);

            // Smoothed, baseline-relative series for the trace. Normalised against a wide, fixed
            // span (rather than the session min/max) so every report draws on the same scale and
            // the pulse trace means the same thing from one case to the next.
            int n = s.Samples.Count;
            // Every array has one slot per sample. With no samples the arrays are empty and the
            // loop below does nothing.
            pulse = new float[n]; breath = new float[n]; sweat = new float[n]; rawPulse = new float[n];
            // smooth(i) walks backwards from sample i, over at most 40 readings, and stops at the
            // first earlier reading that is older than 1.5 s before sample i. Sample i itself is
            // always counted. Example: at one reading every 50 ms, the window holds 31 samples (0
            // to 1500 ms back), which is under the cap of 40.
            Func<int, float> smooth = i =>
            {
                // 1.5s moving average, never reaching back past the start of the recording.
                long lo = s.Samples[i].TimeMs - 1500L;
                float a = 0f; int c = 0;
                for (int k = i; k >= 0 && c < 40; c++, k--)
                {
                    if (c > 0 && s.Samples[k].TimeMs < lo) break;
                    a += s.Samples[k].Pulse;
                }
                return c > 0 ? a / c : 0f;
            };
            // Maps a smoothed pulse linearly onto 0..1 over 50..450 and clamps the result: 250
            // gives 0.5, 30 gives 0 and 500 gives 1.
            Func<float, float> norm = v =>
            {
                float k = (v - 50f) / 400f;     // 50-450
                return k < 0 ? 0 : k > 1 ? 1 : k;
            };
            // phase counts heartbeat cycles. Beat uses only its fractional part, so phase may grow
            // without bound.
            double phase = 0;
            // Readings outside 40-180 advance the heartbeat shape at 75 BPM; a zero reading draws no beat.
            for (int i = 0; i < n; i++)
            {
                int pl = s.Samples[i].Pulse;
                // dt is the gap to the previous reading, clamped to 0..1000 ms, so a clock step
                // backwards or a long pause cannot reverse or leap the beat shape.
                double dt = i == 0 ? 0 : (s.Samples[i].TimeMs - s.Samples[i - 1].TimeMs);
                if (dt < 0) dt = 0; if (dt > 1000) dt = 1000;
                int beat = pl >= 40 && pl <= 180 ? pl : 75;
                // At 75 BPM a 500 ms gap advances 0.22 of a cycle, and at 150 BPM the same gap
                // advances 0.44. Readings 100 ms apart at 75 BPM step 0.22 × 1 × 0.2 = 0.044.
                phase += (0.22d * (beat / 75.0d)) * (dt / 500.0d);
                float baseP = norm(smooth(i));
                // Boost scales the beat height: 0 gives 1.0, 1 gives 1.9, and anything at or below
                // about -0.67 is held at the 0.4 floor.
                float amp = Math.Max(0.4f, 1.0f + 0.9f * s.Samples[i].Boost);
                float beatP = pl > 0 ? Beat(phase) * 0.30f * amp : 0f;
                // The drawn pulse mixes 40 % of the slow baseline with the beat shape. Example: a
                // baseline of 0.5 and a beat peak of about 1.0 at amp 1 give 0.2 + 0.3 = 0.5.
                pulse[i] = baseP * 0.4f + beatP;
                // sweat also feeds the EDA delta in metrics, and breath feeds the respiration
                // variation there.
                breath[i] = conv.GetBreathPercent(s.Samples[i].Breath);
                sweat[i] = conv.GetSkinPercent(s.Samples[i].Skin);
                rawPulse[i] = pl;
            }

            // Each image is decoded once here and reused on every page that shows it.
            logo = loadImage(p.HasLogo ? p.LogoFile : null);
            signature = loadImage(p.HasSignature ? p.SignatureFile : null);
        }

        /// <summary>
        /// Returns null when there is no file. A missing or unreadable file is logged and also
        /// returns null, so the report still builds without the image. FromEncodedData can itself
        /// return null for data it cannot decode.
        /// </summary>
        static SKImage loadImage(string file)
        {
            if (file == null) return null;
            try { return SKImage.FromEncodedData(File.ReadAllBytes(file)); }
            catch (Exception ex) { swLog.Error("ReportPdf.loadImage", ex); return null; }
        }

        // ==================================================================== Document.

        void write(string path)
        {
            // Count the pages in advance: the framing needs "PAGE x OF n" on every sheet.
            int perQuestionPage = (qs.Count + 1) / 2;   // two questions to a sheet
            // This total must match the pages drawn below: three front pages, one per pair of
            // analysed questions, the facial page when used, then conclusion and certification.
            // Example: 5 analysed questions give (5 + 1) / 2 = 3 sheets, so 3 + 3 + 0 + 2 = 8
            // pages. With no analysed questions and no facial page the total is 5.
            pageCount = 3 + perQuestionPage + (s.FaceUsed ? 1 : 0) + 2;
            // The PDF is built at path + ".tmp" and moved onto path only after the document is
            // closed. A failure while drawing therefore leaves any existing file at path
            // untouched.
            string tmp = path + ".tmp";
            using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                // Creation and Modified both record the build time. An EncodingQuality below 101
                // lets opaque images be stored lossy at that quality.
                SKDocumentPdfMetadata meta = new SKDocumentPdfMetadata
                {
                    Title = "Polygraph Examination Report " + s.ReportId,
                    Author = examiner.Length > 0 ? examiner : p.CompanyName,
                    Subject = s.OpenInterrogation ? "Interrogation session" : s.Subject + " / " + s.Case,
                    Creator = "USB Polygraph " + Application.ProductVersion,
                    Producer = "USB Polygraph",
                    Creation = DateTime.Now, Modified = DateTime.Now,
                    RasterDpi = 300f,          // bitmaps go in at print quality
                    EncodingQuality = 95
                };

                // Call order sets the numbers pageFrame prints, because beginPage increments page
                // as each sheet opens. The cover prints its own "PAGE 1".
                using (SKDocument doc = SKDocument.CreatePdf(fs, meta))
                {
                    beginPage(doc); drawCover();        endPage(doc);
                    beginPage(doc); drawAgency();       endPage(doc);
                    beginPage(doc); drawSummary();      endPage(doc);
                    // Each pass covers qs[i] and qs[i + 1]. drawQuestionPage skips the second
                    // block when i + 1 is past the end.
                    for (int i = 0; i < qs.Count; i += 2)
                    {
                        beginPage(doc); drawQuestionPage(i); endPage(doc);
                    }
                    // Facial analysis gets its own sheet, but only when there is something to show.
                    if (s.FaceUsed)
                    {
                        beginPage(doc); drawFacialPage(); endPage(doc);
                    }
                    beginPage(doc); drawConclusion();   endPage(doc);
                    beginPage(doc); drawCertification(); endPage(doc);
                    // Close finishes the PDF into the stream before the using blocks dispose the
                    // document and the file.
                    doc.Close();
                }
            }
            // File.Move on .NET Framework does not overwrite an existing file, so the old report
            // is deleted first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Opens a sheet at the chosen paper size and makes its canvas current. Each call must be
        /// paired with endPage.
        /// </summary>
        void beginPage(SKDocument doc) { page++; c = doc.BeginPage(W, H); }
        /// <summary>
        /// When the report is a sample, the watermark is drawn last, over everything else on the
        /// sheet. After EndPage the old canvas must not be used, hence the null.
        /// </summary>
        void endPage(SKDocument doc)   { if (o.Sample) drawWatermark(); doc.EndPage(); c = null; }

        // ---------------------------------------------------------------- Cover.

        void drawCover()
        {
            // The cover draws its own header and footer instead of calling pageFrame, so it has no
            // graticule and prints page 1 directly.
            fill(new SKRect(0, 0, W, H), Paper);

            // Double top rule.
            using (SKPaint pen = stroke(Ink, 1.6f)) c.DrawLine(M, 54, W - M, 54, pen);
            using (SKPaint pen = stroke(Rule, 0.9f)) c.DrawLine(M, 59, W - M, 59, pen);

            float textX = M;
            if (logo != null)
            {
                // A supplied seal/logo looks official; without one the agency name does the job.
                SKRect box = fitImage(logo, new SKRect(M, 14, M + 110, 48));
                c.DrawImage(logo, box);
                // Agency text starts 14 pt right of the fitted logo, or at the margin when there
                // is no logo. The width limit W - M - 150 - textX keeps the text clear of the
                // confidential box and report id at the right.
                textX = box.Right + 14f;
            }
            text(upper(p.CompanyName.Length > 0 ? p.CompanyName : "EXAMINING AGENCY"),
                 textX, 30, fType, 12f, Ink, 0, W - M - 150f - textX);
            if (p.Tagline.Length > 0)
                text(upper(p.Tagline), textX, 44, fTech, 7.5f, InkDim, 0, W - M - 150f - textX);

            // Box of 100 × 20 pt whose right edge sits on the right margin; the report id is
            // right-aligned beneath it.
            confBox(W - M - 100f, 16f, 100f, 20f);
            text("REPORT ID  " + s.ReportId, W - M, 48, fTech, 8f, Oxblood, 2);

            // Title - stencilled.
            float y = 150f;
            text("POLYGRAPH", M, y, fStencil, 52f, Ink);
            text("EXAMINATION REPORT", M + 2f, y + 32f, fStencil, 25f, Ink);
            // The title date uses Saved, the save time, while the dossier below shows Started.
            text(s.Saved.ToString("dd MMMM yyyy", CultureInfo.InvariantCulture).ToUpperInvariant(),
                 M + 3f, y + 52f, fTech, 8.5f, InkDim);

            using (SKPaint pen = stroke(Oxblood, 1.3f)) c.DrawLine(M, y + 64f, W - M, y + 64f, pen);

            // The three traces, as a document illustration - not the instrument layout.
            SKRect view = new SKRect(M, y + 80f, W - M, y + 194f);
            // Frame of the cover illustration, 114 pt tall.
            using (SKPaint pen = stroke(Rule, 0.9f)) c.DrawRect(view, pen);
            // drawTrace needs at least two samples to form a line. With fewer, the frame and lane
            // labels are drawn empty.
            if (s.Samples.Count > 1)
            {
                // The lanes sit at 9–31 %, 43–64 % and 76–97 % of the frame height, and each trace
                // is scaled to fill its own lane. true selects the heavier strokes.
                drawTrace(view, 0.09f, 0.31f, pulse, 0, s.Samples.Count - 1, Oxblood, true);
                drawTrace(view, 0.43f, 0.64f, breath, 0, s.Samples.Count - 1, Ink, true);
                drawTrace(view, 0.76f, 0.97f, sweat, 0, s.Samples.Count - 1, InkDim, true);
            }
            text("PULSE", view.Left + 6, view.Top + 11, fTech, 6.5f, Oxblood);
            // Each label's baseline sits just above its lane's top: 0.36 and 0.69 of the height
            // against lane tops at 0.43 and 0.76.
            text("RESPIRATION", view.Left + 6, view.Top + view.Height * 0.36f + 2, fTech, 6.5f, Ink);
            text("ELECTRODERMAL", view.Left + 6, view.Top + view.Height * 0.69f + 2, fTech, 6.5f, InkDim);

            // Case data block.
            y = view.Bottom + 30f;
            text("SUBJECT DOSSIER", M, y, fTech, 8f, Oxblood);
            using (SKPaint pen = stroke(Rule, 0.8f))
                c.DrawLine(M + measure("SUBJECT DOSSIER", fTech, 8f) + 12f, y - 3f, W - M, y - 3f, pen);

            // gap is the width of each column: the page width less both margins and a 28 pt
            // gutter, halved. On A4 that is (595.28 - 112) / 2 ≈ 241.6 pt.
            float gap = (W - 84f - 28f) / 2f;
            float fy = y + 24f;
            // An empty subject reads "OPEN INTERROGATION" in open format and "-" otherwise.
            string[,] left = {
                { "SUBJECT", s.OpenInterrogation ? (string.IsNullOrEmpty(s.Subject) ? "OPEN INTERROGATION" : s.Subject) :
                                (string.IsNullOrEmpty(s.Subject) ? "-" : s.Subject) },
                { "CASE NO.", string.IsNullOrEmpty(s.Case) ? "-" : s.Case },
                { "DATE OF EXAMINATION", s.Started.ToString("dd MMMM yyyy  HH:mm", CultureInfo.InvariantCulture) },
                { "DURATION", duration(s.DurationSec) }
            };
            string[,] right = {
                { "EXAMINER", examiner.Length > 0 ? examiner : "-" },
                { "INSTRUMENT", instrument() },
                { "QUESTIONS", s.OpenInterrogation ? "OPEN FORMAT" : countQuestions() },
                { "EXAMINER MARKS", s.BodyCount + " BODY LANGUAGE  /  " + s.BuzzerCount + " BUZZER" }
            };
            // Four rows, 33 pt apart, in two columns. Each value is limited to its column width
            // less 14 pt.
            for (int i = 0; i < 4; i++)
            {
                field(left[i, 0], left[i, 1], M, fy + i * 33, gap - 14f);
                field(right[i, 0], right[i, 1], M + gap + 28f, fy + i * 33, gap - 14f);
            }

            // Result panel.
            SKRect panel = new SKRect(M, fy + 132f + 10f, W - M, fy + 132f + 88f);
            SessionResult r = s.FinalOverall;
            // An open interrogation has no verdict, so the panel is Oxblood; otherwise the colour
            // follows FinalOverall through resultInk.
            SKColor accent = s.OpenInterrogation ? Oxblood : resultInk(r);
            using (SKPaint a = fillPaint(SpyTheme.WithAlpha(accent, 22))) c.DrawRect(panel, a);
            using (SKPaint pen = stroke(accent, 1.6f)) c.DrawRect(panel, pen);

            text("FINDING", panel.Left + 16, panel.Top + 22, fTech, 8f, InkDim);
            // The finding is limited to 56 % of the panel width so it stays left of the count
            // tiles.
            text(findingText(r), panel.Left + 16, panel.Top + 54, fStencil, 24f, accent, 0, panel.Width * 0.56f);

            // Result counts at the right of the panel.
            if (!s.OpenInterrogation)
            {
                // Three 62 pt tiles with 8 pt gaps are placed from the right. tx subtracts three
                // widths plus 16 from a point already 16 pt inside, so the rightmost tile ends 16
                // pt from the panel edge (tx + 202 = Right - 16).
                float tw = 62f, th = panel.Height - 24f, tx = panel.Right - 16 - tw * 3 - 16;
                tile(tx,       panel.Top + 12, tw, th, s.Count(SessionResult.Truthful),     "TRUTHFUL",   resultInk(SessionResult.Truthful));
                tile(tx + tw + 8, panel.Top + 12, tw, th, s.Count(SessionResult.Deceptive),  "DECEPTIVE",  resultInk(SessionResult.Deceptive));
                tile(tx + (tw + 8) * 2, panel.Top + 12, tw, th, s.Count(SessionResult.Inconclusive), "INCONCL.", resultInk(SessionResult.Inconclusive));
            }

            // Footer band.
            using (SKPaint pen = stroke(Rule, 0.8f)) c.DrawLine(M, H - 40f, W - M, H - 40f, pen);
            text("CONFIDENTIAL // FOR AUTHORIZED USE ONLY", M, H - 26f, fTech, 7f, Oxblood);
            // join drops blank parts, so a missing phone or website leaves no stray separator. The
            // line is centred on the page and limited to W - 204 pt.
            text(join("   //   ", p.CompanyName.Length > 0 ? "PREPARED BY " + upper(p.CompanyName) : "",
                 p.Phone, p.Website), W / 2f, H - 26f, fTech, 7f, InkDim, 1, W - 84f - 120f);
            text("PAGE 1 OF " + pageCount, W - M, H - 26f, fTech, 7f, InkDim, 2);
        }

        void confBox(float x, float y, float w, float h)
        {
            // Outlined box with the word centred horizontally. MidY + 3 lowers the baseline so the
            // 8 pt capitals sit visually in the middle.
            SKRect r = new SKRect(x, y, x + w, y + h);
            using (SKPaint pen = stroke(Oxblood, 1.4f)) c.DrawRect(r, pen);
            text("CONFIDENTIAL", r.MidX, r.MidY + 3, fTech, 8f, Oxblood, 1);
        }

        void darkField(string label, string value, float x, float y, float w)
        {
            text(label, x, y, fTech, 6.8f, SpyTheme.TextMuted);
            text(value, x, y + 15, fType, 12f, SpyTheme.TextBright, 0, w);
        }

        void classificationBar(float y)
        {
            // Full-width red banner across the page.
            fill(new SKRect(0, y, W, y + 16f), Red);
            text("CONFIDENTIAL  //  POLYGRAPH EXAMINATION RECORD  //  FOR AUTHORIZED USE ONLY",
                 W / 2f, y + 11f, fTech, 7.5f, SKColors.White, 1);
        }

        void tile(float x, float y, float w, float h, int n, string label, SKColor col)
        {
            // Tinted count tile with the number centred at 58 % of its height and the label on the
            // bottom edge.
            SKRect r = new SKRect(x, y, x + w, y + h);
            using (SKPaint f = fillPaint(SpyTheme.WithAlpha(col, 30))) c.DrawRect(r, f);
            using (SKPaint pen = stroke(SpyTheme.WithAlpha(col, 200), 0.8f)) c.DrawRect(r, pen);
            text(n.ToString(CultureInfo.InvariantCulture), r.MidX, r.Top + h * 0.58f, fStencil, 22f, col, 1);
            text(label, r.MidX, r.Bottom - 7f, fTech, 6.3f, InkDim, 1);
        }

        // ---------------------------------------------------------------- Running page frame.

        float pageFrame(string section)
        {
            // White paper with a faint graticule.
            fill(new SKRect(0, 0, W, H), Paper);
            // Running frame for every page after the cover: graticule, header, footer and page
            // number. Grid lines run every 18 pt from the left margin and from y 70 down to 46 pt
            // above the bottom, so the header and footer bands stay clear. The function returns
            // the y at which body content starts.
            using (SKPaint grid = stroke(GridLine, 0.35f))
            {
                for (float x = M; x <= W - M; x += 18f) c.DrawLine(x, 70, x, H - 46, grid);
                for (float y = 70; y <= H - 46; y += 18f) c.DrawLine(M, y, W - M, y, grid);
            }

            // Top keyline.
            using (SKPaint pen = stroke(Ink, 1.4f)) c.DrawLine(M, 52, W - M, 52, pen);
            using (SKPaint pen = stroke(Rule, 0.8f)) c.DrawLine(M, 56, W - M, 56, pen);
            // Short oxblood tab over the left end of the keyline.
            fill(new SKRect(M, 52, M + 60f, 55), Oxblood);

            float nameX = M;
            if (logo != null)
            {
                // Small agency seal at the left of the running header.
                SKRect box = fitImage(logo, new SKRect(46, 12, 126, 44));
                // Pale rounded pad, 4 pt larger than the fitted logo on each side.
                using (SKPaint pad = fillPaint(new SKColor(0xF2, 0xF9, 0xFF)))
                    c.DrawRoundRect(new SKRect(box.Left - 4, box.Top - 4, box.Right + 4, box.Bottom + 4), 3, 3, pad);
                c.DrawImage(logo, box);
                nameX = box.Right + 14f;
            }
            text("POLYGRAPH EXAMINATION REPORT", nameX, 27, fStencil, 13.5f, Ink);
            // The caller's section name appears only when no company name is set.
            text(upper(p.CompanyName.Length > 0 ? p.CompanyName : section),
                 nameX, 41, fTech, 7.5f, Oxblood, 0, W / 2f - nameX + 40);

            // The case number takes priority. An open interrogation without one shows its format;
            // otherwise the slot stays blank, because text draws nothing for an empty string.
            text(s.Case.Length > 0 ? "CASE  " + upper(s.Case) : (s.OpenInterrogation ? "OPEN INTERROGATION" : ""),
                 W - M, 25, fTech, 7.5f, InkDim, 2, 200);
            text("REPORT ID  " + s.ReportId, W - M, 39, fTech, 7.5f, Oxblood, 2);

            using (SKPaint pen = stroke(Rule, 0.6f)) c.DrawLine(M, H - 40f, W - M, H - 40f, pen);
            text("CONFIDENTIAL // FOR AUTHORIZED USE ONLY", M, H - 26f, fTech, 7f, Red);
            text(p.CompanyName, W / 2f, H - 26f, fTech, 7f, InkDim, 1, 200);
            // page already holds this sheet's number, because beginPage ran first.
            text("PAGE " + page + " OF " + pageCount, W - M, H - 26f, fTech, 7f, InkDim, 2);

            return 84f;   // first body y
        }

        /// <summary>
        /// Draws the head with its baseline at y and returns y + 18 for the content below. The rule
        /// starts 10 pt after the measured title and runs to the right margin.
        /// </summary>
        float sectionHead(string num, string title, float y)
        {
            // Numbered, underlined section head with a small oxblood tab.
            fill(new SKRect(M, y - 9f, M + 9f, y), Oxblood);
            text(num + " //", M + 15, y, fTech, 9f, Oxblood);
            float tx = M + 15 + measure(num + " //", fTech, 9f) + 6f;
            text(title, tx, y + 0.5f, fStencil, 14f, Ink);
            float end = tx + measure(title, fStencil, 14f) + 10f;
            using (SKPaint pen = stroke(Rule, 0.8f)) c.DrawLine(end, y - 4, W - M, y - 4, pen);
            return y + 18f;
        }

        /// <summary>
        /// Label over value. An empty value prints "-", and the value is limited to width w;
        /// callers space rows 31–33 pt apart to fit both lines.
        /// </summary>
        void field(string label, string value, float x, float y, float w)
        {
            text(label, x, y, fTech, 7f, InkDim);
            text(value.Length > 0 ? value : "-", x, y + 14, fType, 11f, Ink, 0, w);
        }

        // ---------------------------------------------------------------- Page 2: agency + record.

        void drawAgency()
        {
            // pageFrame returns 84, and the section head goes 10 pt lower.
            float y = pageFrame("EXAMINING AGENCY");
            y = sectionHead("01", "EXAMINING AGENCY", y + 10);

            // ABOUT is the only free-text block on the page, so size it first and let
            // the card grow around it.
            int aboutLines = Math.Min(wrap(p.About.Trim(), fBody, 9.5f, W - 84f - 32f).Count, 12);
            // The card is at least 150 pt tall; otherwise it is 106 pt for name, address and
            // contact, plus 12.5 pt per ABOUT line and 14 pt for its label. Example: 4 lines give
            // 106 + 50 + 14 = 170 pt.
            float cardH = Math.Max(150f, 106f + aboutLines * 12.5f + (aboutLines > 0 ? 14 : 0));
            SKRect card = new SKRect(M, y, W - M, y + cardH);
            paperPanel(card);
            float tx = card.Left + 16;
            float fy = card.Top + 18;
            if (logo != null)
            {
                SKRect box = fitImage(logo, new SKRect(tx, fy, tx + 110, fy + 60));
                c.DrawImage(logo, box);
                // With a logo, the text column moves to a fixed 140 pt from the card's left edge.
                tx = card.Left + 140;
            }
            text(upper(p.CompanyName.Length > 0 ? p.CompanyName : "(company name not set)"), tx, fy + 14, fStencil, 15f, Ink, 0, card.Right - 16 - tx);
            if (p.Tagline.Length > 0) text(upper(p.Tagline), tx, fy + 29, fTech, 8f, CyanInk, 0, card.Right - 16 - tx);

            // Address, then phone / email / web, under the name.
            fy += 48;
            foreach (string line in lines(p.Address))
            {
                text(line, tx, fy, fBody, 9.5f, Ink, 0, card.Right - 16 - tx);
                fy += 12;
            }
            string contact = join("   |   ", p.Phone, p.Email, p.Website);
            if (contact.Length > 0) { text(contact, tx, fy + 2, fTech, 8f, InkDim, 0, card.Right - 16 - tx); fy += 14; }

            // ABOUT starts 12 pt below the last contact line, but never higher than 92 pt into the
            // card.
            float by = Math.Max(fy + 12, card.Top + 92);
            if (p.About.Trim().Length > 0)
            {
                text("ABOUT", card.Left + 16, by, fTech, 7f, InkDim);
                paragraph(p.About, card.Left + 16, by + 13, card.Width - 32, fBody, 9.5f, Ink, 12.5f, aboutLines);
            }

            y = card.Bottom + 16;

            // Examiner block below it.
            SKRect ex = new SKRect(M, y, W - M, y + 56);
            paperPanel(ex);
            // Three equal columns across the examiner panel; each value is 10 pt narrower than its
            // column.
            float w1 = (ex.Width - 32) / 3;
            field("EXAMINER", examiner, ex.Left + 16, ex.Top + 20, w1 - 10);
            field("TITLE", p.ExaminerTitle, ex.Left + 16 + w1, ex.Top + 20, w1 - 10);
            field("LICENSE / CERTIFICATION NO.", p.License, ex.Left + 16 + w1 * 2, ex.Top + 20, w1 - 10);

            y = sectionHead("02", "EXAMINATION DETAILS", ex.Bottom + 34);
            SKRect rec = new SKRect(M, y, W - M, y + 168);
            paperPanel(rec);
            float w2 = (rec.Width - 32) / 2;
            // SAMPLING shows 1000 / PollMs readings per second, with PollMs floored at 10: 50 ms
            // prints 20 and 0 prints 100.
            string[,] f = {
                { "SUBJECT", s.Subject },
                { "GENDER", s.OpenInterrogation ? "" : (s.Male ? "MALE" : "FEMALE") },
                { "CASE NO.", s.Case },
                { "EXAM TYPE", s.OpenInterrogation ? "OPEN INTERROGATION" : "STRUCTURED QUESTION EXAMINATION" },
                { "DATE / TIME", s.Started.ToString("dd MMMM yyyy  HH:mm", CultureInfo.InvariantCulture) },
                { "DURATION", duration(s.DurationSec) },
                { "INSTRUMENT", instrument() },
                { "SAMPLING", (1000.0 / Math.Max(10, s.PollMs)).ToString("0.#", CultureInfo.InvariantCulture) + " READINGS / SEC  (" + s.Samples.Count + " TOTAL)" },
                { "QUESTIONS", s.OpenInterrogation ? "OPEN FORMAT" : countQuestions() },
                { "EXAMINER MARKS", s.BodyCount + " BODY LANGUAGE  /  " + s.BuzzerCount + " BUZZER" }
            };
            // The ten label/value pairs are laid out as five rows of two, so row i holds entries
            // 2i and 2i + 1, 31 pt apart.
            for (int i = 0; i < 5; i++)
            {
                field(f[i * 2, 0], f[i * 2, 1], rec.Left + 16, rec.Top + 20 + i * 31, w2 - 12);
                field(f[i * 2 + 1, 0], f[i * 2 + 1, 1], rec.Left + 16 + w2, rec.Top + 20 + i * 31, w2 - 12);
            }

            y = sectionHead("03", "METHOD", rec.Bottom + 34);
            string method = s.OpenInterrogation
                ? "The subject was connected to the instrument and questioned in an open format. Pulse, respiration and electrodermal activity were recorded continuously. Examiner observations (body language, buzzer) were marked on the record at the moment they occurred."
                : "The subject was connected to the instrument and baseline readings were taken. Irrelevant and control questions were asked to establish the subject's normal reaction pattern, followed by the relevant questions. For each question the pulse, respiration and electrodermal responses after the answer were compared with the subject's baseline and control reactions. Examiner observations were marked on the record at the moment they occurred.";
            // maxLines is the number of 13 pt lines that fit between y and 60 pt above the page
            // bottom; paragraph ends the last line with "..." when the text runs longer.
            paragraph(method, M, y + 4, W - 84f, fBody, 9.5f, Ink, 13f, (int)((H - 60 - y) / 13f));
        }

        // ---------------------------------------------------------------- Page 3: results.

        void drawSummary()
        {
            float y = pageFrame("RESULTS");
            y = sectionHead("04", "RESULTS SUMMARY", y + 10);

            // One result band - the comparison has to read at a glance.
            SessionResult r = s.FinalOverall;
            // An open interrogation uses CyanInk here, where the cover uses Oxblood.
            SKColor accent = s.OpenInterrogation ? CyanInk : resultInk(r);

            SKRect band = new SKRect(M, y, W - M, y + 44);
            using (SKPaint f = fillPaint(SpyTheme.WithAlpha(accent, 22))) c.DrawRect(band, f);
            // A 5 pt solid accent bar along the band's left edge.
            fill(new SKRect(band.Left, band.Top, band.Left + 5, band.Bottom), accent);
            text("FINDING", band.Left + 16, band.Top + 16, fTech, 7f, InkDim);
            text(findingText(r), band.Left + 16, band.Top + 35, fStencil, 16f, accent);
            if (!s.OpenInterrogation)
                text(s.Count(SessionResult.Truthful) + " TRUTHFUL   " + s.Count(SessionResult.Deceptive) +
                     " DECEPTIVE   " + s.Count(SessionResult.Inconclusive) + " INCONCLUSIVE",
                     band.Right - 14, band.Top + 28, fTech, 8.5f, Ink, 2);

            // Whole-session trace with the question intervals marked.
            SKRect trace = new SKRect(M, band.Bottom + 26, W - M, band.Bottom + 26 + 210);
            // The whole-session chart spans every sample with no focused question, and -1 also
            // suppresses the Q and A markers. drawChart reads s.Samples[from] and s.Samples[to],
            // so a session without samples leaves the chart out.
            if (s.Samples.Count > 0) drawChart(trace, 0, s.Samples.Count - 1, true, -1);
            y = trace.Bottom + 26;

            // An open interrogation has no question table; the page lists the examiner marks
            // instead and returns.
            if (s.OpenInterrogation)
            {
                text("EXAMINER MARKS", M, y, fTech, 7.5f, InkDim);
                y += 16;
                if (s.Events.Count == 0)
                    text("No body-language or buzzer marks were made during this session.", M, y, fBody, 9.5f, Ink);
                int shown = 0;
                foreach (SessionEvent e in s.Events)
                {
                    // Listing stops 70 pt above the bottom and reports how many marks were not
                    // printed; shown counts the ones that were.
                    if (y > H - 70) { text("+ " + (s.Events.Count - shown) + " MORE", M, y, fTech, 8f, InkDim); break; }
                    text(clock(e.TimeMs), M, y, fTech, 9f, Ink);
                    text(e.BodyLanguage ? "BAD BODY LANGUAGE NOTED" : "BUZZER SOUNDED", M + 70, y, fType, 10f,
                         e.BodyLanguage ? new SKColor(0x9D, 0x2B, 0xB0) : Amber);
                    y += 15;
                    shown++;
                }
                return;
            }

            // One row per question.
            float[] cx = { M, M + 28, M + 92, W - M - 128, W - M - 80 };
            // Column x positions for number, type, question, answer and result. The last two are
            // measured from the right margin, so the question column takes the remaining width.
            fill(new SKRect(M, y - 11, W - M, y + 5), Navy);
            text("#", cx[0] + 6, y, fTech, 7.5f, Cyan);
            text("TYPE", cx[1], y, fTech, 7.5f, Cyan);
            text("QUESTION", cx[2], y, fTech, 7.5f, Cyan);
            text("ANSWER", cx[3], y, fTech, 7.5f, Cyan);
            text("RESULT", cx[4], y, fTech, 7.5f, Cyan);
            y += 6;

            // Rows are 17 pt, so rows is how many fit before 70 pt above the bottom. Every session
            // question is listed here, controls included, numbered by its position in s.Questions.
            int rows = (int)((H - 70 - y) / 17);
            for (int i = 0; i < s.Questions.Count; i++)
            {
                // The overflow line counts the questions not shown: 30 questions with room for 25
                // print "+ 5 MORE".
                if (i >= rows) { text("+ " + (s.Questions.Count - i) + " MORE - SEE QUESTION PAGES", M + 6, y + 13, fTech, 7.5f, InkDim); break; }
                SessionQuestion q = s.Questions[i];
                SKRect rowR = new SKRect(M, y, W - M, y + 17);
                // Even-indexed rows get the tint, which gives alternate shading.
                if (i % 2 == 0) fill(rowR, PaperTint);
                float ty = rowR.Top + 12;
                text((i + 1).ToString("00"), cx[0] + 6, ty, fTech, 8f, InkDim);
                text(q.Relevant ? "RELEVANT" : "CONTROL", cx[1], ty, fTech, 7f, q.Relevant ? Ink : InkFaint);
                text(q.Question, cx[2], ty, fBody, 8.8f, Ink, 0, (cx[3] - cx[2]) - 10);
                text(q.AnswerYes ? "YES" : "NO", cx[3], ty, fType, 9.5f, Ink);
                // Only relevant questions carry a result pill; control rows show a dash.
                if (q.Relevant)
                    pill(resultWord(q.EffectiveResult), cx[4], rowR.Top + 3, resultInk(q.EffectiveResult), 7f);
                else
                    text("-", cx[4] + 4, ty, fTech, 8f, InkFaint);
                y += 17;
            }
            using (SKPaint pen = stroke(Rule, 0.6f)) c.DrawLine(M, y, W - M, y, pen);
        }

        // ---------------------------------------------------------------- Pages 4+: question analysis.

        void drawQuestionPage(int first)
        {
            float y = pageFrame("QUESTIONS");
            y = sectionHead("05", "QUESTION ANALYSIS", y + 10);
            // Splits the space between the head and 52 pt above the page bottom into two equal
            // blocks with a 14 pt gap. On A4 the head returns 112, so each block is (841.89 - 52 -
            // 112 - 14) / 2 ≈ 332 pt.
            float bh = (H - 52 - y - 14) / 2;   // two question blocks to a page
            // The second block is skipped when first is the last analysed question.
            for (int b = 0; b < 2 && first + b < qs.Count; b++)
                drawQuestionBlock(first + b, new SKRect(M, y + b * (bh + 14), W - M, y + b * (bh + 14) + bh));
        }

        void drawQuestionBlock(int qi, SKRect r)
        {
            // qi indexes qs. The printed number comes from the question's position in s.Questions,
            // so it matches the summary table even when control questions were left out.
            SessionQuestion q = qs[qi];
            int number = s.Questions.IndexOf(q) + 1;

            paperPanel(r);
            float x = r.Left + 14, y = r.Top + 22;
            text("QUESTION " + number.ToString("00"), x, y, fStencil, 13f, Ink);
            float rtx = x + measure("QUESTION " + number.ToString("00"), fStencil, 13f) + 10;
            // The type pill sits 10 pt after the measured heading.
            pill(q.Relevant ? "RELEVANT" : "CONTROL", rtx, y - 11f, q.Relevant ? Navy2 : InkFaint, 7f);

            // Right-hand tags, packed right-to-left. A relevant question carries its verdict;
            // a control question has none.
            float cursor = r.Right - 14;
            if (q.Relevant)
            {
                // When the verdict pill is present, the answer is right-aligned 14 pt to its left;
                // otherwise the answer ends at the block's right padding.
                float pw = pillWidth(resultWord(q.EffectiveResult), 8.5f);
                pill(resultWord(q.EffectiveResult), cursor - pw, y - 13, resultInk(q.EffectiveResult), 8.5f);
                cursor -= pw + 14;
            }
            string answer = q.AnswerYes ? "YES" : "NO";
            text(answer, cursor, y, fStencil, 14f, Ink, 2);
            // The ANSWER label is right-aligned 6 pt left of the measured answer word.
            text("ANSWER", cursor - measure(answer, fStencil, 14f) - 6, y - 1, fTech, 7f, InkDim, 2);

            // The question itself, up to two lines.
            List<string> qw = wrap("“" + q.Question + "”", fType, 12.5f, r.Width - 28);
            float qy = y + 22;
            // Lines after the second are not drawn.
            for (int i = 0; i < Math.Min(2, qw.Count); i++)
                text(qw[i], x, qy + i * 16, fType, 12.5f, Ink);
            // The chart begins 26 pt below the first question line when the question wrapped, and
            // 12 pt below when it fit on one line.
            float ty = qy + (qw.Count > 1 ? 26 : 12);

            // Trace over the question's own window plus a little of the run-up.
            int pre = samplesFor(4000);
            int from = Math.Max(0, q.StartSample - pre);
            // The window ends at EndSample or one past the answer, whichever is later, clipped to
            // the last sample, so the answer marker falls inside the chart.
            int to = Math.Min(s.Samples.Count - 1, Math.Max(q.EndSample, q.AnsweredSample + 1));
            SKRect chart = new SKRect(r.Left + 14, ty, r.Right - 14, ty + 104);
            // drawChart takes an index into s.Questions for its focused band and markers, not the
            // qs index. When to does not exceed from, nothing is drawn and the space stays empty.
            if (to > from) drawChart(chart, from, to, false, s.Questions.IndexOf(q));

            // Measurements, and the examiner flags where they apply.
            float my = chart.Bottom + 15;
            metrics(q, x, my, r.Width - 28);
            float fxLeft = r.Right - 14;
            // Flags pack leftward from the right padding, and each call returns the edge for the
            // next flag.
            if (q.Buzzer) fxLeft = flag("BUZZER", fxLeft, my - 10, Amber);
            if (q.BodyLanguage) fxLeft = flag("BODY LANGUAGE", fxLeft, my - 10, new SKColor(0x9D, 0x2B, 0xB0));

            // Examiner notes, ruled so they read as hand-writable space when empty.
            SKRect nr = new SKRect(r.Left + 14, my + 12, r.Right - 14, r.Bottom - 12);
            notesBox(nr, q.Notes, "EXAMINER NOTES");
        }

        void metrics(SessionQuestion q, float x, float y, float w)
        {
            // The baseline window is up to 8 s of samples before the question starts, as [baseA,
            // baseB). At a 50 ms poll that is 160 samples, so a question at sample 100 uses
            // samples 0..99.
            int baseA = Math.Max(0, q.StartSample - samplesFor(8000));
            // The +1 floors keep each window at least one sample wide; mean and std still clip the
            // bounds to the array length.
            int baseB = Math.Max(baseA + 1, q.StartSample);
            // The answer window runs from the answer to the question's end.
            int ansA = Math.Max(0, q.AnsweredSample);
            int ansB = Math.Max(ansA + 1, q.EndSample);

            string dPulse;
            // The BPM difference uses the recorded pulse and is computed only for device 0; other
            // devices print N/A.
            if (s.Device == 0)
                dPulse = signed(mean(rawPulse, ansA, ansB) - mean(rawPulse, baseA, baseB), "0") + " BPM";
            else
                dPulse = "N/A";
            // EDA delta is the difference between the windows' mean sweat values, so +3.2 means
            // the answer window averaged 3.2 higher.
            float dSkin = mean(sweat, ansA, ansB) - mean(sweat, baseA, baseB);
            float sdB = std(breath, baseA, baseB);
            float sdA = std(breath, ansA, ansB);
            // Respiration variation compares the spread of breath readings. A baseline SD of 2.0
            // and an answer SD of 3.0 give (1.5 - 1) × 100 = +50 %. A baseline SD of 0.01 or less
            // prints "-".
            string dBreath = sdB > 0.01f ? signed((sdA / sdB - 1) * 100f, "0") + " %" : "-";
            string line = "PULSE Δ " + dPulse + "     EDA Δ " + signed(dSkin, "0.0") +
                          " %     RESP. VARIATION " + dBreath;
            text(line, x, y, fTech, 8f, Ink, 0, w - 170);
        }

        /// <summary>Draws a flag tag and returns the new right edge for the next one.</summary>
        float flag(string label, float right, float top, SKColor col)
        {
            float fw = pillWidth(label, 7f);
            pill(label, right - fw, top, col, 7f);
            return right - fw - 6;
        }

        void notesBox(SKRect nr, string notes, string label)
        {
            // Outline with a 3 pt CyanInk bar on the left edge and the label at the top left.
            using (SKPaint pen = stroke(Rule, 0.8f)) c.DrawRect(nr, pen);
            fill(new SKRect(nr.Left, nr.Top, nr.Left + 3, nr.Bottom), CyanInk);
            text(label, nr.Left + 10, nr.Top + 12, fTech, 7f, InkDim);

            // Ruled lines at body pitch, so a typed note and a written one look alike.
            float lineH = 13.5f;
            float ly = nr.Top + 27;
            // Notes are wrapped and cut to the lines that fit. With no notes, ruled lines appear
            // only when the option asks for them; otherwise the box is left blank.
            if ((notes ?? "").Trim().Length > 0)
            {
                paragraph(notes, nr.Left + 10, ly, nr.Width - 20, fBody, 9.5f, Ink, lineH,
                          (int)((nr.Bottom - ly) / lineH));
            }
            else if (o.RuledLinesWhenEmpty)
            {
                // Rules are 16.5 pt apart (line height plus 3) and stop 6 pt above the box bottom.
                using (SKPaint rule = stroke(Rule, 0.5f))
                    for (float yy = ly + 3; yy < nr.Bottom - 6; yy += lineH + 3)
                        c.DrawLine(nr.Left + 10, yy, nr.Right - 10, yy, rule);
            }
        }

        // ---------------------------------------------------------------- Conclusion.

        void drawConclusion()
        {
            float y = pageFrame("CONCLUSION");
            y = sectionHead("06", "EXAMINER'S CONCLUSION", y + 10);

            SessionResult r = s.FinalOverall;
            // Same colour choice as the summary band.
            SKColor col = s.OpenInterrogation ? CyanInk : resultInk(r);
            // Word-for-word the same string as the cover panel and the summary band.
            text("FINDING:", M, y + 8, fTech, 9f, InkDim);
            text(findingText(r), M + 64, y + 9, fStencil, 15f, col);

            float ny = y + 26;
            if (!s.OpenInterrogation)
            {
                // Compares the examiner's final result with the instrument's; a mismatch is
                // printed in Oxblood as an override.
                bool agreed = s.FinalOverall == s.ComputerOverall;
                text("INSTRUMENT ANALYSIS: " + findingText(s.ComputerOverall) + "   //   " +
                     (agreed ? "EXAMINER CONFIRMED THE INSTRUMENT RESULT" : "EXAMINER OVERRODE THE INSTRUMENT RESULT"),
                     M, ny + 4, fTech, 8f, agreed ? InkDim : Oxblood);
                ny += 22;
            }
            // The notes box fills the space from below the finding lines to 60 pt above the page
            // bottom.
            notesBox(new SKRect(M, ny, W - M, H - 60), s.FinalNotes, "EXAMINER'S NOTES AND CONCLUSION");
        }

        // ---------------------------------------------------------------- Certification.

        void drawCertification()
        {
            float y = pageFrame("CERTIFICATION");
            y = sectionHead("07", "CERTIFICATION", y + 10);

            // The certification text is capped at 10 lines and kept 150 pt narrower than the text
            // column so it clears the seal at the upper right. y becomes the baseline after the
            // last drawn line.
            y = paragraph(p.CertificationText, M, y + 6, W - 84f - 150f, fBody, 10f, Ink, 14f, 10);

            // Seal with the agency's name round it, as on a certification stamp.
            seal(W - M - 66f, 160f, 58f);

            // The signature line sits 70 pt under the text, but no higher than y 300. A short
            // certification therefore still leaves room for the seal and the signature image above
            // the line.
            float sy = Math.Max(y + 70, 300);
            // Two column widths, for the signature and date lines, separated by a 30 pt gutter.
            float gap = (W - 84f - 30f) / 2f;
            // The signature image is fitted into the 50 pt band just above the line, left-aligned.
            if (signature != null)
                c.DrawImage(signature, fitImage(signature, new SKRect(M, sy - 54, M + gap, sy - 4)));
            using (SKPaint pen = stroke(Ink, 0.8f))
            {
                c.DrawLine(M, sy, M + gap, sy, pen);
                c.DrawLine(M + gap + 30, sy, W - M, sy, pen);
            }
            text("EXAMINER SIGNATURE", M, sy + 12, fTech, 7f, InkDim);
            text("DATE", M + gap + 30, sy + 12, fTech, 7f, InkDim);
            text(examiner, M, sy + 30, fType, 12f, Ink, 0, gap);
            // join omits an empty title or licence, and "LIC. " is added only when a licence is
            // set.
            text(join("  /  ", p.ExaminerTitle, p.License.Length > 0 ? "LIC. " + p.License : ""), M, sy + 45, fTech, 8f, InkDim, 0, gap);
            text(p.CompanyName, M, sy + 59, fTech, 8f, InkDim, 0, gap);

            // Verification block - how anyone can check the record is the one that was examined.
            float vy = sy + 92;
            // Navy verification block, 104 pt tall and 92 pt under the signature line, holding id,
            // fingerprint, generation time and software in two columns.
            SKRect v = new SKRect(M, vy, W - M, vy + 104);
            fill(v, Navy);
            brackets(v, Cyan, 10, 1.2f);
            text("// RECORD VERIFICATION", v.Left + 14, v.Top + 18, fTech, 8f, Cyan);
            float cw = (v.Width - 28) / 2;
            darkFieldSmall("REPORT ID", s.ReportId, v.Left + 14, v.Top + 40);
            // The fingerprint is recomputed from the samples, so it changes whenever any time,
            // pulse, skin or breath reading changes.
            darkFieldSmall("DATA FINGERPRINT (SHA-256)", Fingerprint(s), v.Left + 14 + cw, v.Top + 40);
            // GENERATED is the time of this build, independent of the session's own times.
            darkFieldSmall("GENERATED", DateTime.Now.ToString("dd MMM yyyy  HH:mm", CultureInfo.InvariantCulture).ToUpperInvariant(),
                           v.Left + 14, v.Top + 76);
            darkFieldSmall("SOFTWARE", "USB POLYGRAPH " + Application.ProductVersion + "  /  " + s.Samples.Count + " READINGS",
                           v.Left + 14 + cw, v.Top + 76);

            float dy = v.Bottom + 26;
            text("DISCLAIMER", M, dy, fTech, 7f, InkDim);
            // The disclaimer uses the full text width at 8 pt, capped at 8 lines.
            paragraph(p.DisclaimerText, M, dy + 13, W - 84f, fBody, 8f, InkDim, 11f, 8);
        }

        void darkFieldSmall(string label, string value, float x, float y)
        {
            // Light-on-dark label and value pair for the navy block. Unlike field, the value has
            // no width limit.
            text(label, x, y, fTech, 6.8f, SpyTheme.TextMuted);
            text(value, x, y + 15, fTech, 11f, SpyTheme.TextBright);
        }

        /// <summary>Circular navy seal with the agency name set round it.</summary>
        void seal(float cx, float cy, float r)
        {
            // Tinted disc with a heavy outer ring and two thin inner rings at r - 5 and r - 19.
            // The lettering runs between them on radius r - 15.
            using (SKPaint f = fillPaint(SpyTheme.WithAlpha(Navy, 14))) c.DrawCircle(cx, cy, r, f);
            using (SKPaint pen = stroke(Navy, 2.2f)) c.DrawCircle(cx, cy, r, pen);
            using (SKPaint pen = stroke(Navy, 0.8f)) { c.DrawCircle(cx, cy, r - 5, pen); c.DrawCircle(cx, cy, r - 19, pen); }

            string ringText = upper(p.CompanyName.Length > 0 ? p.CompanyName : "EXAMINING AGENCY") +
                              "  •  CERTIFIED POLYGRAPH EXAMINATION  •  ";
            float ringR = r - 15;
            // Length of ring the lettering must cover; for the certification seal, r = 58 gives
            // ringR 43 and about 270 pt.
            float circumference = (float)(2 * Math.PI * ringR);
            float size = 7.2f;
            // A text longer than 97 % of the ring at 7.2 pt is replaced by the shorter form.
            if (measure(ringText, fTech, size) > circumference * 0.97f) ringText = upper(p.CompanyName.Length > 0 ? p.CompanyName : "EXAMINING AGENCY") + "  •  CERTIFIED  •  ";
            // Scales the size so the text fills 97 % of the ring, capped at 8.5 pt. Example: a 270
            // pt ring and a text measuring 300 pt at 7.2 give 7.2 × 262 / 300 ≈ 6.3 pt.
            size = Math.Min(8.5f, size * circumference * 0.97f / Math.Max(1f, measure(ringText, fTech, size)));
            if (size < 4.5f)
            {
                // Even the short form does not fit - trim the name rather than print
                // letters colliding on the ring.
                size = 4.5f;
                using (SKPaint probe = textPaint(fTech, size, Navy))
                    ringText = SpyTheme.Ellipsize(upper(p.CompanyName.Length > 0 ? p.CompanyName : "EXAMINING AGENCY"),
                                                  probe, circumference * 0.8f) + "  •  ";
            }
            // Advance letter by letter round the circle. Every letter is rotated to its arc
            // position and stepped by its own width plus an even share of the slack.
            using (SKPaint rp = textPaint(fTech, size, Navy))
            {
                // spare spreads any leftover ring length evenly after each character, so the text
                // closes the full circle. Example: a 270 pt ring and a 240 pt text of 40
                // characters add 0.75 pt after each one.
                float total = rp.MeasureText(ringText);
                float spare = Math.Max(0, (circumference - total) / ringText.Length);
                float acc = 0f;
                for (int i = 0; i < ringText.Length; i++)
                {
                    string ch = ringText[i].ToString();
                    float w = rp.MeasureText(ch);
                    // Angle of the character's centre in degrees: the arc length to that centre
                    // divided by the radius. Rotation 0 puts it at the top, since the glyph is
                    // drawn above the origin, and positive angles run clockwise.
                    float ang = (acc + w / 2f) / ringR * 180f / (float)Math.PI;
                    c.Save();
                    c.Translate(cx, cy);
                    c.RotateDegrees(ang);
                    // Each glyph is centred on its angle. The baseline is pulled inward by 35 % of
                    // the size so the letters sit in the band between the rings.
                    c.DrawText(ch, -w / 2f, -(ringR - size * 0.35f), rp);
                    c.Restore();
                    acc += w + spare;
                }
            }

            // Centre of the seal: "CERTIFIED", then the year the session was saved, with a short
            // cyan rule between them.
            text("CERTIFIED", cx, cy - 2, fStencil, 11f, Navy, 1);
            text(s.Saved.Year.ToString(CultureInfo.InvariantCulture), cx, cy + 14, fTech, 9f, CyanInk, 1);
            // Rule between the title and the year.
            using (SKPaint pen = stroke(Cyan, 1.2f)) c.DrawLine(cx - 22f, cy + 3f, cx + 22f, cy + 3f, pen);
        }

        // ---------------------------------------------------------------- The chart, drawn for paper.

        void drawChart(SKRect r, int from, int to, bool wholeSession, int focusQuestion)
        {
            // Instrument trace on a dark chart, while every report field stays a document colour.
            fill(r, SpyTheme.Bg);
            // 12 pt grid under the traces.
            using (SKPaint grid = stroke(SpyTheme.GridMinor, 0.4f))
            {
                for (float x = r.Left; x < r.Right; x += 12) c.DrawLine(x, r.Top, x, r.Bottom, grid);
                for (float y = r.Top; y < r.Bottom; y += 12) c.DrawLine(r.Left, y, r.Right, y, grid);
            }

            // x follows each sample's time rather than its index, so uneven gaps in the recording
            // show as uneven spacing. t1 is kept above t0 so a one-sample window cannot divide by
            // zero.
            long t0 = s.Samples[from].TimeMs, t1 = Math.Max(t0 + 1, s.Samples[to].TimeMs);
            // Maps a sample to x inside a 1 pt inset: t0 lands at Left + 1 and t1 at Right - 1.
            Func<int, float> tx = i => r.Left + (r.Width - 2) * (s.Samples[i].TimeMs - t0) / (t1 - t0) + 1;

            // Question bands.
            c.Save();
            // Bands, traces and markers are clipped to the chart. The clip is removed before the
            // border and labels are drawn, because those sit on or above the chart's edges.
            c.ClipRect(r, SKClipOperation.Intersect, false);
            for (int i = 0; i < s.Questions.Count; i++)
            {
                SessionQuestion q = s.Questions[i];
                // Questions entirely outside the window are skipped; questions that overlap it
                // partly are clamped to the window edges.
                if (q.EndSample < from || q.StartSample > to) continue;
                float xa = tx(Math.Max(from, Math.Min(to, q.StartSample)));
                float xb = tx(Math.Max(from, Math.Min(to, q.EndSample)));
                // Relevant bands take their result's screen colour, and control bands the control
                // colour.
                SKColor tint = q.Relevant ? resultScreenColor(q.EffectiveResult) : SpyTheme.Control;
                bool focus = i == focusQuestion;
                // The focused question's band is drawn with WithAlpha 26 against 34 for the
                // others.
                using (SKPaint f = fillPaint(SpyTheme.WithAlpha(tint, (byte)(focus ? 26 : 34)))) c.DrawRect(new SKRect(xa, r.Top, xb, r.Bottom), f);
                // Only the whole-session chart marks the start of each band with a line.
                if (wholeSession)
                    using (SKPaint pen = stroke(SpyTheme.WithAlpha(tint, 200), 0.8f)) c.DrawLine(xa, r.Top, xa, r.Bottom, pen);
            }
            // Lane dividers.
            using (SKPaint div = stroke(SpyTheme.LaneLine, 0.5f))
            {
                // Dividers at one third and two thirds of the height separate the three lanes.
                c.DrawLine(r.Left, r.Top + r.Height * 0.33f, r.Right, r.Top + r.Height * 0.33f, div);
                c.DrawLine(r.Left, r.Top + r.Height * 0.66f, r.Right, r.Top + r.Height * 0.66f, div);
            }

            // Traces.
            drawTrace(r, 0.04f, 0.30f, pulse, from, to, SpyTheme.Pulse, false);
            // The lanes occupy 4–30 %, 37–63 % and 70–96 % of the height, leaving space around
            // each divider; each trace is scaled to its own lane.
            drawTrace(r, 0.37f, 0.63f, breath, from, to, SpyTheme.Breath, false);
            drawTrace(r, 0.70f, 0.96f, sweat, from, to, SpyTheme.Sweat, false);

            // Markers for the focused question, and the examiner marks.
            if (focusQuestion >= 0)
            {
                // focusQuestion indexes s.Questions. The Q marker sits at the question's start and
                // A at its answer, each clamped into the window.
                SessionQuestion q = s.Questions[focusQuestion];
                marker(tx(Math.Max(from, Math.Min(to, q.StartSample))), r, "Q", Cyan);
                marker(tx(Math.Max(from, Math.Min(to, q.AnsweredSample))), r, "A", SpyTheme.TextBright);
            }
            foreach (SessionEvent e in s.Events)
            {
                // Examiner marks outside the window are skipped; B marks body language and X the
                // buzzer.
                if (e.Sample < from || e.Sample > to) continue;
                marker(tx(e.Sample), r, e.BodyLanguage ? "B" : "X", e.BodyLanguage ? SpyTheme.BodyLanguage : SpyTheme.Buzzer);
            }
            c.Restore();

            // Border and corner brackets are drawn unclipped over the chart edge.
            using (SKPaint pen = stroke(SpyTheme.Border, 0.8f)) c.DrawRect(r, pen);
            brackets(r, SpyTheme.WithAlpha(Cyan, 220), 8f, 1.1f);

            // On the whole-session chart only, add the question numbers above the bands.
            if (wholeSession)
            {
                // Numbers are centred over each band, 5 pt above the chart, and coloured by
                // result; unscored relevant questions use InkDim and controls InkFaint.
                for (int i = 0; i < s.Questions.Count; i++)
                {
                    SessionQuestion q = s.Questions[i];
                    if (q.EndSample < from || q.StartSample > to) continue;
                    float xa = tx(Math.Max(from, Math.Min(to, q.StartSample)));
                    float xb = tx(Math.Max(from, Math.Min(to, q.EndSample)));
                    SKColor tcol = !q.Relevant ? InkFaint : (q.EffectiveResult == SessionResult.None ? InkDim : resultInk(q.EffectiveResult));
                    text((i + 1).ToString("00"), (xa + xb) / 2, r.Top - 5, fTech, 7f, tcol, 1);
                }
            }
            // Lane labels sit at each lane's top on a nearly opaque backing, so the trace does not
            // show through them.
            laneLabel("PULSE", r.Left + 3, r.Top + r.Height * 0.04f + 1, SpyTheme.Pulse);
            laneLabel("RESP", r.Left + 3, r.Top + r.Height * 0.37f + 1, SpyTheme.Breath);
            laneLabel("EDA", r.Left + 3, r.Top + r.Height * 0.70f + 1, SpyTheme.Sweat);

            // Start and end times of the window, left- and right-aligned in the bottom corners.
            text(clock(s.Samples[from].TimeMs), r.Left + 4, r.Bottom - 3, fTech, 6f, SpyTheme.TextMuted);
            text(clock(s.Samples[to].TimeMs), r.Right - 4, r.Bottom - 3, fTech, 6f, SpyTheme.TextMuted, 2);
        }

        void laneLabel(string t, float x, float top, SKColor col)
        {
            // The backing box is 6 pt wider than the label, giving 3 pt of padding on each side.
            float w = measure(t, fTech, 6f) + 6;
            fill(new SKRect(x, top, x + w, top + 9), SpyTheme.WithAlpha(SpyTheme.Bg, 220));
            text(t, x + 3, top + 7, fTech, 6f, col);
        }

        void marker(float x, SKRect r, string label, SKColor col)
        {
            // Vertical line from just under the 10 pt tag to the chart bottom, with the letter
            // centred in the tag in the chart's background colour.
            using (SKPaint pen = stroke(SpyTheme.WithAlpha(col, 210), 0.9f)) c.DrawLine(x, r.Top + 11, x, r.Bottom, pen);
            SKRect tag = new SKRect(x - 5, r.Top + 1, x + 5, r.Top + 11);
            fill(tag, col);
            text(label, x, r.Top + 8.8f, fTech, 7f, SpyTheme.Bg, 1);
        }

        /// <summary>A cardiac-looking pulse shape for the illustration. Not a physiological model.</summary>
        static float Beat(double phase)
        {
            // Only the fractional part of phase is used, so the shape repeats once per whole
            // cycle. It sums four bell curves: a main spike at 0.18 of the cycle, a dip at 0.25, a
            // small bump at 0.05 and a broad one at 0.48. The result peaks at about 1.0.
            double ph = phase - Math.Floor(phase);
            return (float)(1.00 * Math.Exp(-Math.Pow((ph - 0.18) / 0.030, 2))
                         - 0.30 * Math.Exp(-Math.Pow((ph - 0.25) / 0.035, 2))
                         + 0.12 * Math.Exp(-Math.Pow((ph - 0.05) / 0.030, 2))
                         + 0.22 * Math.Exp(-Math.Pow((ph - 0.48) / 0.070, 2)));
        }

        void drawTrace(SKRect r, float f0, float f1, float[] v, int from, int to, SKColor col, bool heavy)
        {
            // At least two samples are needed in the window; otherwise nothing is drawn.
            if (to <= from) return;
            // f0 and f1 give the lane's top and bottom as fractions of the rectangle height.
            float top = r.Top + r.Height * f0, bot = r.Top + r.Height * f1;

            int n = to - from + 1;
            // Uses at most 1.5 buckets per point of width, never more than the sample count and
            // never fewer than 2. Example: 511 pt over 10 000 samples gives 766 buckets of about
            // 13 samples each, while 300 samples give 300 buckets of one sample each.
            int buckets = Math.Max(2, Math.Min(n, (int)(r.Width * 1.5f)));
            // This local s holds the bucket means and hides the session field within this method.
            float[] s = new float[buckets];
            // Mean of the samples that fall into each bucket.
            for (int i = 0; i < buckets; i++)
            {
                // Bucket i covers samples [from + i·n/buckets, from + (i+1)·n/buckets). The long
                // arithmetic keeps i·n from overflowing int on long recordings.
                int a = from + (int)((long)i * n / buckets);
                int b = from + (int)((long)(i + 1) * n / buckets);
                if (b <= a) b = a + 1;
                float sum = 0f; int cnt = 0;
                for (int k = a; k < b && k <= to; k++) { sum += v[k]; cnt++; }
                s[i] = cnt > 0 ? sum / cnt : v[Math.Min(a, to)];
            }
            float tmin = float.MaxValue, tmax = float.MinValue;
            foreach (float val in s) { if (val < tmin) tmin = val; if (val > tmax) tmax = val; }
            // The vertical scale comes from this window's own bucket minimum and maximum. A flat
            // series gets a span of 0.001, so the division below stays finite.
            float span = Math.Max(tmax - tmin, 0.001f);
            // Headroom, so the channel never reads as already at its top.
            tmin -= span * 0.08f; tmax += span * 0.08f;
            // Example: values from 0.2 to 0.6 give a span of 0.4, widened by 0.032 on each side to
            // 0.168..0.632.
            span = tmax - tmin;

            using (SKPath path = new SKPath())
            {
                for (int i = 0; i < buckets; i++)
                {
                    // Buckets are spread evenly across the width, not by sample time.
                    float x = r.Left + 1 + (r.Width - 2) * i / (buckets - 1);
                    float y = bot - (bot - top) * ((s[i] - tmin) / span);
                    if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
                }
                // A wide translucent stroke is drawn first as the glow, and the thin full-colour
                // line goes on top.
                using (SKPaint glow = stroke(SpyTheme.WithAlpha(col, 46), heavy ? 4.5f : 3.2f)) c.DrawPath(path, glow);
                using (SKPaint pen = stroke(col, heavy ? 1.3f : 0.9f)) c.DrawPath(path, pen);
            }
        }

        // ---------------------------------------------------------------- Marks.

        void drawWatermark()
        {
            // Rotates -35° about the page centre; both lines are centred on that point by shifting
            // them left by half their measured width.
            c.Save();
            c.Translate(W / 2, H / 2);
            c.RotateDegrees(-35);
            using (SKPaint f = textPaint(fStencil, 70f, SpyTheme.WithAlpha(Red, 34))) c.DrawText("SAMPLE", -f.MeasureText("SAMPLE") / 2, 0, f);
            using (SKPaint f = textPaint(fTech, 14f, SpyTheme.WithAlpha(Red, 60))) c.DrawText("UNLICENSED REPORT - NOT FOR OFFICIAL USE", -f.MeasureText("UNLICENSED REPORT - NOT FOR OFFICIAL USE") / 2, 26, f);
            c.Restore();
        }

        void glowText(string t, float x, float y, float size, SKColor fillCol, SKColor glow, float maxW = 0f)
        {
            // Shrink until the text fits maxW, down to ten points.
            if (maxW > 0f)
                while (size > 10f && measure(t, fStencil, size) > maxW) size -= 1f;
            using (SKPaint outline = textPaint(fStencil, size, SpyTheme.WithAlpha(glow, 40)))
            {
                outline.Style = SKPaintStyle.Stroke; outline.StrokeWidth = size * 0.12f; outline.StrokeJoin = SKStrokeJoin.Round;
                c.DrawText(t, x, y, outline);
                outline.Color = SpyTheme.WithAlpha(glow, 80); outline.StrokeWidth = size * 0.05f;
                c.DrawText(t, x, y, outline);
            }
            using (SKPaint fp = textPaint(fStencil, size, fillCol)) c.DrawText(t, x, y, fp);
        }

        void stamp(string t, float cx, float cy, float deg, SKColor col, float size)
        {
            c.Save();
            c.Translate(cx, cy);
            c.RotateDegrees(deg);
            float w = measure(t, fStencil, size);
            SKRect r = new SKRect(-w / 2 - 10, -size * 0.95f, w / 2 + 10, size * 0.42f);
            using (SKPaint pen = stroke(SpyTheme.WithAlpha(col, 220), 2.2f)) c.DrawRect(r, pen);
            using (SKPaint pen = stroke(SpyTheme.WithAlpha(col, 220), 0.8f)) c.DrawRect(new SKRect(r.Left + 3, r.Top + 3, r.Right - 3, r.Bottom - 3), pen);
            using (SKPaint f = textPaint(fStencil, size, SpyTheme.WithAlpha(col, 225))) c.DrawText(t, -w / 2, 0, f);
            c.Restore();
        }

        void brackets(SKRect r, SKColor col, float len, float width)
        {
            // Draws L-shaped corner marks of length len at the four corners of r, not a full
            // outline.
            using (SKPaint pen = stroke(col, width))
            {
                c.DrawLine(r.Left, r.Top, r.Left + len, r.Top, pen);
                c.DrawLine(r.Left, r.Top, r.Left, r.Top + len, pen);
                c.DrawLine(r.Right, r.Top, r.Right - len, r.Top, pen);
                c.DrawLine(r.Right, r.Top, r.Right, r.Top + len, pen);
                c.DrawLine(r.Left, r.Bottom, r.Left + len, r.Bottom, pen);
                c.DrawLine(r.Left, r.Bottom, r.Left, r.Bottom - len, pen);
                c.DrawLine(r.Right, r.Bottom, r.Right - len, r.Bottom, pen);
                c.DrawLine(r.Right, r.Bottom, r.Right, r.Bottom - len, pen);
            }
        }

        void paperPanel(SKRect r)
        {
            // White panel with a Rule border and CyanInk corner brackets; it sits behind cards,
            // question blocks and record panels.
            fill(r, Paper);
            using (SKPaint pen = stroke(Rule, 0.8f)) c.DrawRect(r, pen);
            brackets(r, CyanInk, 8f, 1.3f);
        }

        void pill(string label, float x, float top, SKColor col, float size)
        {
            // Rounded badge whose left and top edges are x and top; it is the font size plus 7 pt
            // tall and pillWidth wide. The white text is centred, with its baseline 4.2 pt above
            // the bottom.
            float w = pillWidth(label, size);
            SKRect r = new SKRect(x, top, x + w, top + size + 7f);
            using (SKPaint f = fillPaint(col)) c.DrawRoundRect(r, 2, 2, f);
            text(label, r.MidX, r.Bottom - 4.2f, fTech, size, SKColors.White, 1);
        }

        /// <summary>
        /// Text width plus 6 pt of padding on each side; callers that pack pills from the right use
        /// it to find the left edge.
        /// </summary>
        float pillWidth(string label, float size) { return measure(label, fTech, size) + 12; }

        // ---------------------------------------------------------------- Primitives.

        void fill(SKRect r, SKColor col) { using (SKPaint f = fillPaint(col)) c.DrawRect(r, f); }

        /// <summary>
        /// Each paint is new and owned by the caller, which disposes it with using.
        /// </summary>
        static SKPaint fillPaint(SKColor col) { return new SKPaint { Color = col, IsAntialias = true, Style = SKPaintStyle.Fill }; }
        static SKPaint stroke(SKColor col, float w)
        {
            // Round joins and caps soften trace corners and line ends.
            return new SKPaint { Color = col, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = w,
                                 StrokeJoin = SKStrokeJoin.Round, StrokeCap = SKStrokeCap.Round };
        }
        static SKPaint textPaint(SKTypeface tf, float size, SKColor col)
        {
            return new SKPaint { Typeface = tf, TextSize = size, Color = col, IsAntialias = true, SubpixelText = true };
        }

        static float fitSize(string t, SKTypeface tf, float size, float min, float maxW)
        {
            while (size > min && measure(t, tf, size) > maxW) size -= 0.5f;
            return size;
        }

        /// <summary>
        /// Width of t in points for the given face and size; null measures as an empty string.
        /// </summary>
        static float measure(string t, SKTypeface tf, float size)
        {
            using (SKPaint p = textPaint(tf, size, SKColors.Black)) return p.MeasureText(t ?? "");
        }

        /// <summary>
        /// Draws one line with its baseline at y. align 0 keeps x as the left edge, 1 centres on x
        /// and 2 puts the right edge at x. A maxW above zero passes the text through
        /// SpyTheme.Ellipsize before measuring, so the alignment uses the shortened width. Null or
        /// empty text draws nothing.
        /// </summary>
        void text(string t, float x, float y, SKTypeface tf, float size, SKColor col, int align = 0, float maxW = 0f)
        {
            if (string.IsNullOrEmpty(t)) return;
            using (SKPaint p = textPaint(tf, size, col))
            {
                if (maxW > 0f) t = SpyTheme.Ellipsize(t, p, maxW);
                float w = p.MeasureText(t);
                float dx = align == 2 ? -w : (align == 1 ? -w / 2 : 0);
                c.DrawText(t, x + dx, y, p);
            }
        }

        /// <summary>Wraps <paramref name="t"/> to <paramref name="w"/> and draws up to <paramref name="maxLines"/>.</summary>
        float paragraph(string t, float x, float y, float w, SKTypeface tf, float size, SKColor col, float lineH, int maxLines)
        {
            // A maxLines below 1 still draws one line. Example: 7 wrapped lines with maxLines 5
            // draw 5, and the fifth ends in " ..." before text limits it to w. The return is y + 5
            // × lineH, the next free baseline.
            List<string> lines = wrap(t, tf, size, w);
            int drawn = Math.Min(lines.Count, Math.Max(1, maxLines));
            for (int i = 0; i < drawn; i++)
            {
                string line = lines[i];
                if (i == drawn - 1 && lines.Count > drawn) line = line.TrimEnd() + " ...";
                text(line, x, y + i * lineH, tf, size, col, 0, w);
            }
            return y + drawn * lineH;
        }

        static List<string> wrap(string t, SKTypeface tf, float size, float w)
        {
            List<string> outLines = new List<string>();
            using (SKPaint p = textPaint(tf, size, SKColors.Black))
            {
                foreach (string raw in (t ?? "").Replace("\r\n", "\n").Split('\n'))
                {
                    // Blank source lines stay as empty entries so paragraph breaks survive;
                    // trailing ones are removed at the end.
                    if (raw.Trim().Length == 0) { outLines.Add(""); continue; }
                    string line = "";
                    // Greedy whitespace wrap, then a hard break for any token that is
                    // itself wider than the column, so a long e-mail or URL never runs past
                    // the page edge.
                    foreach (string word in raw.Split(' '))
                    {
                        string test = line.Length == 0 ? word : line + " " + word;
                        // A word always goes onto an empty line even when it is too wide; the loop
                        // below then splits it.
                        if (p.MeasureText(test) <= w || line.Length == 0) line = test;
                        else
                        {
                            outLines.Add(line);
                            line = word;
                        }
                        // Hard break: finds the longest prefix that fits, at least one character,
                        // emits it and carries the rest on. A URL twice the column width becomes
                        // one full line plus a remainder that stays the current line.
                        while (p.MeasureText(line) > w && line.Length > 1)
                        {
                            int cut = line.Length - 1;
                            while (cut > 1 && p.MeasureText(line.Substring(0, cut)) > w) cut--;
                            outLines.Add(line.Substring(0, cut));
                            line = line.Substring(cut);
                        }
                    }
                    if (line.Length > 0) outLines.Add(line);
                }
            }
            while (outLines.Count > 0 && outLines[outLines.Count - 1].Length == 0)
                outLines.RemoveAt(outLines.Count - 1);
            return outLines;
        }

        static SKRect fitImage(SKImage img, SKRect box)
        {
            // Scales the image to fit the box while keeping its aspect ratio, left-aligned and
            // vertically centred. Example: 200 × 100 into 110 × 34 uses k = min(0.55, 0.34) =
            // 0.34, giving 68 × 34 at the box's left edge. Zero sizes count as 1, so the division
            // stays finite.
            float iw = Math.Max(1, img.Width), ih = Math.Max(1, img.Height);
            float k = Math.Min(box.Width / iw, box.Height / ih);
            float w = iw * k, h = ih * k;
            return new SKRect(box.Left, box.MidY - h / 2, box.Left + w, box.MidY + h / 2);
        }

        // ---------------------------------------------------------------- Small helpers.

        string instrument()
        {
            return "USB POLYGRAPH " + (s.Device == 0 ? "" : "ORIGINAL");
        }

        string countQuestions()
        {
            // Counts over every session question, whether or not control questions are included in
            // the report.
            int rel = 0, ctl = 0;
            foreach (SessionQuestion q in s.Questions) { if (q.Relevant) rel++; else ctl++; }
            return rel + " RELEVANT  /  " + ctl + " CONTROL";
        }

        // ----------------------------------------------------------- Facial analysis page

        void drawFacialPage()
        {
            // Drawn only when s.FaceUsed is set. paragraph's return plus 10 sets the top of the
            // stills and the strip chart.
            float y = pageFrame("FACIAL ANALYSIS");
            y = sectionHead("05", "FACIAL ANALYSIS", y + 10);

            y = paragraph("Facial signals were captured by the optional webcam detector and are provided as an additional "
                        + "behavioral channel. They do not change the instrument result.", M, y + 4, W - 84, fBody, 9f, InkDim, 12f, 2) + 10;

            // Webcam stills at top right, if available.
            SKImage snap = s.FaceSnapshot != null && s.FaceSnapshot.Length > 0
                ? SKImage.FromEncodedData(SKData.CreateCopy(s.FaceSnapshot)) : null;
            // Each snapshot is a byte array of encoded image data, copied into SKData and decoded.
            // A null, empty or undecodable array leaves the image null.
            SKImage snap2 = s.FaceSnapshot2 != null && s.FaceSnapshot2.Length > 0
                ? SKImage.FromEncodedData(SKData.CreateCopy(s.FaceSnapshot2)) : null;
            // Two stills stack in 56 pt boxes with a 6 pt gap, a single still gets the full 118
            // pt, and with none an empty "NO IMAGE" box is drawn. Decoded images are disposed
            // after drawing.
            if (snap != null && snap2 != null)
            {
                SKRect boxA = new SKRect(W - M - 96, y, W - M, y + 56);
                SKRect boxB = new SKRect(W - M - 96, y + 62, W - M, y + 118);
                SKRect q = fitImage(snap, boxA);
                c.DrawImage(snap, q);
                using (SKPaint pen = stroke(Cyan, 1.4f)) c.DrawRect(q, pen);
                SKRect q2 = fitImage(snap2, boxB);
                c.DrawImage(snap2, q2);
                using (SKPaint pen = stroke(Cyan, 1.4f)) c.DrawRect(q2, pen);
                text("WEBCAM STILLS", boxA.Left, boxB.Bottom + 12, fTech, 6.5f, InkDim);
                snap.Dispose(); snap2.Dispose();
            }
            else if (snap != null)
            {
                SKRect box = new SKRect(W - M - 96, y, W - M, y + 118);
                SKRect q = fitImage(snap, box);
                c.DrawImage(snap, q);
                using (SKPaint pen = stroke(Cyan, 1.4f)) c.DrawRect(q, pen);
                text("WEBCAM STILL", q.Left, q.Bottom + 12, fTech, 6.5f, InkDim);
                snap.Dispose();
            }
            else
            {
                SKRect box = new SKRect(W - M - 96, y, W - M, y + 118);
                using (SKPaint pen = stroke(Rule, 0.8f)) c.DrawRect(box, pen);
                text("NO IMAGE", box.MidX, box.MidY, fTech, 7f, InkFaint, 1);
            }

            // Strip chart of Face score with question markers.
            SKRect stripR = new SKRect(M, y, W - M - 112, y + 118);
            drawFaceTimeline(stripR);

            y = stripR.Bottom + 28;

            // Per-question table.
            float xCall = W - M - 86, xPeak = W - M - 128, xGaze = W - M - 166, xEyes = W - M - 204,
                  xTens = W - M - 242, xBlink = W - M - 280, xQuestion = M + 26;
            // Value columns are 38 pt apart, measured back from the right margin. The question
            // column runs from M + 26 up to 8 pt before BLINK.
            float qW = xBlink - xQuestion - 8;
            fill(new SKRect(M, y - 11, W - M, y + 5), Navy);
            text("#", 48, y, fTech, 7.5f, Cyan);
            text("QUESTION", xQuestion, y, fTech, 7.5f, Cyan);
            text("BLINK", xBlink, y, fTech, 7.5f, Cyan);
            text("TENS", xTens, y, fTech, 7.5f, Cyan);
            text("EYES", xEyes, y, fTech, 7.5f, Cyan);
            text("GAZE", xGaze, y, fTech, 7.5f, Cyan);
            text("PEAK", xPeak, y, fTech, 7.5f, Cyan);
            text("CALL", xCall, y, fTech, 7.5f, Cyan);
            y += 6;

            // Dividing by the taller row height budgets every row at 24 pt, and the 110 pt held
            // back below is for the tells summary and legend.
            int rows = (int)((H - 110 - y) / 24);     // 24pt a row at most (two lines)
            int rowsDrawn = 0;
            for (int i = 0; i < s.Questions.Count; i++)
            {
                SessionQuestion q = s.Questions[i];
                // Only relevant questions get a row; numbering still follows s.Questions.
                if (!q.Relevant) continue;
                // The overflow line is printed once and ends the table.
                if (rowsDrawn >= rows) { text("+ " + (s.Questions.Count - i) + " MORE", xQuestion, y + 13, fTech, 7.5f, InkDim); break; }
                // A second line of tells is added only when there is facial data and tell text,
                // which makes that row 24 pt tall.
                bool hasLine = q.FacialHasData && q.FacialTells.Length > 0;
                SKRect rowR = new SKRect(M, y, W - M, y + (hasLine ? 24 : 17));
                if (rowsDrawn % 2 == 0) fill(rowR, PaperTint);
                float tyRow = rowR.Top + 12;
                text((i + 1).ToString("00"), 48, tyRow, fTech, 8f, InkDim);
                text(q.Question, xQuestion, tyRow, fBody, 8.6f, Ink, 0, qW);
                if (q.FacialHasData)
                {
                    text(q.FacialBlinks.ToString(), xBlink, tyRow, fType, 9f, Ink);
                    // Tension, eyes and gaze are multiplied by 100 and truncated, so 0.476 prints
                    // 47%. PEAK is printed as its own value, truncated, without scaling.
                    text(((int)(q.FacialTension * 100)) + "%", xTens, tyRow, fType, 9f, Ink);
                    text(((int)(q.FacialEyes * 100)) + "%", xEyes, tyRow, fType, 9f, Ink);
                    text(((int)(q.FacialGaze * 100)) + "%", xGaze, tyRow, fType, 9f, Ink);
                    text(((int)q.FacialPeak) + "%", xPeak, tyRow, fType, 9f, resultInk(q.FacialResult));
                    pill(resultWord(q.FacialResult), xCall, rowR.Top + 3, resultInk(q.FacialResult), 7f);
                    // Second line: the actual tells observed, so the reader sees which signs fired
                    if (hasLine)
                        text(q.FacialTells, xQuestion, tyRow + 9, fTech, 6.5f, InkDim, 0, qW);
                }
                else
                {
                    // Without facial data, only a dash under BLINK is shown.
                    text("-", xBlink, tyRow, fTech, 8f, InkFaint);
                }
                y += hasLine ? 24 : 17;
                rowsDrawn++;
            }
            using (SKPaint pen = stroke(Rule, 0.6f)) c.DrawLine(M, y, W - M, y, pen);

            y += 16;
            text("TELLS OBSERVED", M, y, fTech, 7.5f, Cyan);
            y += 3;
            // Falls back to a fixed sentence when the session has no tells summary; the paragraph
            // is capped at 4 lines.
            string tells = s.FaceTellsSummary != null && s.FaceTellsSummary.Length > 0
                ? s.FaceTellsSummary : "No distinct micro-expression tells were flagged during this session.";
            y = paragraph(tells, M, y, W - 84f, fBody, 8.8f, Ink, 11f, 4) + 8;
            text("TENS = facial tension (lip-press / brow / nose)   EYES = eye-widen   GAZE = gaze-away   PEAK = peak deception score.",
                 M, y, fTech, 6.5f, InkFaint, 0, W - 84f);
            y += 10;
            text("Per-question TENS / EYES / GAZE are mean intensities over the answer window; blinks are counted in-window.",
                 M, y, fTech, 6.5f, InkFaint, 0, W - 84f);
        }

        void drawFaceTimeline(SKRect r)
        {
            // Background, border and label are drawn even with fewer than two samples, when the
            // method returns before plotting.
            fill(r, PaperTint);
            using (SKPaint pen = stroke(Rule, 0.8f)) c.DrawRect(r, pen);
            text("DECEPTION SCORE", r.Left + 6, r.Top + 14, fTech, 6.5f, InkDim);

            int n = s.Samples.Count;
            if (n < 2) return;
            float yTop = r.Top + 20, yBot = r.Bottom - 10;
            // Mid-line at a score of 50.
            using (SKPaint pen = stroke(GridLine, 0.8f)) c.DrawLine(r.Left, (yTop + yBot) / 2, r.Right, (yTop + yBot) / 2, pen);

            // Question answered markers
            using (SKPaint pen = stroke(SpyTheme.WithAlpha(CyanInk, 110), 0.8f))
            {
                foreach (SessionQuestion q in s.Questions)
                {
                    if (!q.Relevant) continue;
                    // x here follows the sample index, not time as in drawChart; answers past the
                    // end of the recording are clamped to the last sample.
                    int idx = Math.Max(0, Math.Min(q.AnsweredSample, n - 1));
                    float x = r.Left + r.Width * idx / (n - 1);
                    c.DrawLine(x, r.Top + 18, x, r.Bottom - 2, pen);
                }
            }

            // Plot Face score layer
            using (SKPaint pen = stroke(Red, 1.8f))
            using (SKPath path = new SKPath())
            {
                for (int i = 0; i < n; i++)
                {
                    float x = r.Left + r.Width * i / (n - 1);
                    // Face scores are clamped to 0..100 and plotted from yBot (0) to yTop (100),
                    // so a score of 25 sits a quarter of the way up.
                    float fv = (float)s.Samples[i].Face; if (fv < 0) fv = 0; if (fv > 100) fv = 100;
                    float y = yBot - (yBot - yTop) * (fv / 100);
                    if (i == 0) path.MoveTo(x, y); else path.LineTo(x, y);
                }
                c.DrawPath(path, pen);
            }
        }

        string findingText(SessionResult r)
        {
            // An open interrogation prints "SESSION RECORD" whatever r is. Results other than the
            // three verdicts print "NO RELEVANT QUESTIONS".
            if (s.OpenInterrogation) return "SESSION RECORD";
            switch (r)
            {
                case SessionResult.Deceptive:   return "DECEPTION INDICATED";
                case SessionResult.Truthful:    return "NO DECEPTION INDICATED";
                case SessionResult.Inconclusive:return "INCONCLUSIVE";
                default:                        return "NO RELEVANT QUESTIONS";
            }
        }

        static string resultWord(SessionResult r)
        {
            // Short form used on pills; any other result reads "NOT SCORED".
            switch (r)
            {
                case SessionResult.Deceptive:    return "DECEPTIVE";
                case SessionResult.Truthful:     return "TRUTHFUL";
                case SessionResult.Inconclusive: return "INCONCLUSIVE";
                default:                         return "NOT SCORED";
            }
        }

        static SKColor resultInk(SessionResult r)
        {
            // Paper colours for results; resultScreenColor below gives the screen-palette
            // equivalents used for chart bands.
            switch (r)
            {
                case SessionResult.Deceptive:    return Red;
                case SessionResult.Truthful:     return Green;
                case SessionResult.Inconclusive: return Amber;
                default:                         return InkFaint;
            }
        }

        static SKColor resultScreenColor(SessionResult r)
        {
            switch (r)
            {
                case SessionResult.Deceptive:    return SpyTheme.Lie;
                case SessionResult.Truthful:     return SpyTheme.Truth;
                case SessionResult.Inconclusive: return SpyTheme.Inconclusive;
                default:                         return SpyTheme.Pending;
            }
        }

        /// <summary>
        /// Converts a duration to a sample count at the session's poll interval, with the interval
        /// floored at 10 ms and the result at 2. 4000 ms at a 50 ms poll gives 80; with a poll of 0
        /// it gives 400.
        /// </summary>
        int samplesFor(int ms) { return Math.Max(2, ms / Math.Max(10, s.PollMs)); }

        static float mean(float[] v, int a, int b)
        {
            // Clips [a, b) to the array; an empty range gives 0.
            a = Math.Max(0, a); b = Math.Min(v.Length, b);
            if (b <= a) return 0f;
            double t = 0; for (int i = a; i < b; i++) t += v[i];
            return (float)(t / (b - a));
        }

        static float std(float[] v, int a, int b)
        {
            a = Math.Max(0, a); b = Math.Min(v.Length, b);
            // Population standard deviation, dividing by the count. Fewer than two samples give 0.
            if (b - a < 2) return 0f;
            float m = mean(v, a, b);
            double t = 0; for (int i = a; i < b; i++) t += (v[i] - m) * (v[i] - m);
            return (float)Math.Sqrt(t / (b - a));
        }

        /// <summary>
        /// Prefixes "+" for zero and positive values; negatives carry their own sign from
        /// formatting, so -2.4 with "0.0" prints -2.4 and 0 prints +0.
        /// </summary>
        static string signed(float v, string fmt) { return (v >= 0 ? "+" : "") + v.ToString(fmt, CultureInfo.InvariantCulture); }
        static string upper(string t) { return (t ?? "").ToUpperInvariant(); }

        static string clock(long ms)
        {
            // Elapsed time as T+mm:ss. Minutes keep counting past 60, so 3 725 000 ms prints
            // T+62:05, and negative times print T+00:00.
            long total = Math.Max(0, ms / 1000);
            return "T+" + (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        /// <summary>
        /// 125 seconds print "2 MIN 05 SEC".
        /// </summary>
        static string duration(int sec) { return (sec / 60) + " MIN " + (sec % 60).ToString("00") + " SEC"; }

        static IEnumerable<string> lines(string t)
        {
            // Yields the trimmed, non-blank lines of a multi-line text such as the address,
            // accepting either \r\n or \n breaks.
            foreach (string raw in (t ?? "").Replace("\r\n", "\n").Split('\n'))
                if (raw.Trim().Length > 0) yield return raw.Trim();
        }

        static string join(string sep, params string[] parts)
        {
            List<string> ok = new List<string>();
            // Trims each part and drops null or blank ones, so separators appear only between real
            // values: join(" | ", "a", "", "b") gives "a | b".
            foreach (string p in parts) if (!string.IsNullOrEmpty(p) && p.Trim().Length > 0) ok.Add(p.Trim());
            return string.Join(sep, ok.ToArray());
        }
    }
}
