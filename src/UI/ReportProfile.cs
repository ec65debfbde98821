/*
 * The local report letterhead: company, examiner, logo, signature, paper and the certification
 * and disclaimer wording. It is kept once, as profile.json in ReportProfile.Folder under the
 * user's application data, with copies of the logo and signature images beside it.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using Pelrerio.Libs;

namespace USBPolygraph2.UI
{
    public class ReportProfile
    {
        public string CompanyName = "", Tagline = "", Address = "", Phone = "", Email = "", Website = "", About = "";
        public string ExaminerName = "", ExaminerTitle = "", License = "";
        public string LogoFile = "", SignatureFile = "";
        public bool PaperA4;
        /// <summary>Own wording; empty means the default text.</summary>
        public string Certification = "", Disclaimer = "";

        public static string Folder
        {
            get
            {
                string folder = Path.Combine(swSettings.Folder, "ReportProfile");
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string FilePath { get { return Path.Combine(Folder, "profile.json"); } }

        /// <summary>The saved profile, read again on every call; a blank one when none is saved.</summary>
        public static ReportProfile Current
        {
            get
            {
                try
                {
                    if (File.Exists(FilePath))
                        return new JavaScriptSerializer().Deserialize<ReportProfile>(File.ReadAllText(FilePath)) ?? new ReportProfile();
                }
                catch (Exception ex) { swLog.Error("ReportProfile.Current", ex); }
                return new ReportProfile();
            }
        }

        public ReportProfile Clone() { return (ReportProfile)MemberwiseClone(); }

        public void Save()
        {
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this));
        }

        /// <summary>Copies an image into Folder as name plus its extension and returns the copy's path.</summary>
        public static string CopyImage(string source, string name)
        {
            string target = Path.Combine(Folder, name + Path.GetExtension(source).ToLowerInvariant());
            File.Copy(source, target, true);
            return target;
        }

        [ScriptIgnore]
        public bool IsEmpty { get { return CompanyName.Trim().Length == 0 && ExaminerName.Trim().Length == 0; } }
        [ScriptIgnore]
        public bool HasLogo { get { return LogoFile.Length > 0 && File.Exists(LogoFile); } }
        [ScriptIgnore]
        public bool HasSignature { get { return SignatureFile.Length > 0 && File.Exists(SignatureFile); } }
        [ScriptIgnore]
        public string CertificationText { get { return Certification.Length > 0 ? Certification : DefaultCertification(); } }
        [ScriptIgnore]
        public string DisclaimerText { get { return Disclaimer.Length > 0 ? Disclaimer : DefaultDisclaimer(); } }

        public static string DefaultCertification()
        {
            return "I certify that I conducted this examination and that this report is a true record of the recorded data and my findings.";
        }

        public static string DefaultDisclaimer()
        {
            return "Polygraph results are an opinion based on physiological recordings and are not proof of truth or deception.";
        }
    }

    /// <summary>Choices for one report.</summary>
    public class ReportOptions
    {
        public string ExaminerName = "";
        public bool Sample;
        public bool RuledLinesWhenEmpty = true;
        public bool IncludeControl = true;
    }
}
