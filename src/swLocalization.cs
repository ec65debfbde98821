/*
 * The exam's localized strings: each *_Array holds one entry per language, in the order of
 * Language; the two-dimensional arrays hold [language, line]. Languages without their own text
 * here show the English entry. setLanguage switches mLanguage and stores it in the user's
 * `language` setting.
 */
using System;

namespace USBPolygraph2
{
    public class swLocalization
    {
        /// <summary>
        /// The order fixes each language's number, which is both the stored setting and the index
        /// into every array.
        /// </summary>
        public enum Language { English, French, German, Spanish, Italian }

        /// <summary>
        /// Every array here is read at index (int)mLanguage.
        /// </summary>
        public Language mLanguage;

        public swLocalization()
        {
            int l = 0;
            // If the setting can't be read, l stays 0, which is English.
            try { l = Properties.Settings.Default.language; } catch (Exception) { }
            // A stored number outside the enum, e.g. 7, falls back to English instead of indexing
            // past the five entries.
            mLanguage = Enum.IsDefined(typeof(Language), l) ? (Language)l : Language.English;
        }

        public void setLanguage(Language language)
        {
            // Set before saving, so the switch holds for this run even if the save fails; pages
            // read mLanguage when they are built, so a page already open keeps its text.
            mLanguage = language;
            try
            {
                Properties.Settings.Default.language = (int)language;
                Properties.Settings.Default.Save();
            }
            catch (Exception ex) { Pelrerio.Libs.swLog.Error("swLocalization.setLanguage", ex); }
        }

        /// <summary>
        /// Must equal the number of Language members, and every literal array needs this many
        /// entries.
        /// </summary>
        private const int Languages = 5;

        private static string[] all(string english)
        {
            // Every language gets the English text.
            string[] a = new string[Languages];
            for (int i = 0; i < Languages; i++) a[i] = english;
            return a;
        }

        /// <summary>
        /// A table with only one line needs an explicit array, since all("x") picks the
        /// single-string overload and gives a string[].
        /// </summary>
        private static string[,] all(params string[] lines)
        {
            string[,] a = new string[Languages, lines.Length];
            for (int i = 0; i < Languages; i++)
                for (int n = 0; n < lines.Length; n++) a[i, n] = lines[n];
            return a;
        }

        /// <summary>
        /// Back and Next are the only entries with their own translations; all the others are
        /// English for every language.
        /// </summary>
        public string[] Back_Array = { "Back", "Retour", "Zurück", "Atrás", "Indietro" };
        public string[] Next_Array = { "Next", "Suivant", "Weiter", "Siguiente", "Avanti" };
        public string[] Add_Array = all("Add");
        public string[] Help_Array = all("Help");
        public string[] MoveUp_Array = all("Move Up");
        public string[] MoveDown_Array = all("Move Down");
        public string[] Yes_Array = all("Yes");
        public string[] No_Array = all("No");
        public string[] Ok_Array = all("Ok");
        public string[] Pause_Array = all("Pause");
        public string[] Continue_Array = all("Continue");
        public string[] Read_Array = all("Read");
        public string[] Analyze_CQ_Array = all("Analyzing control question");
        public string[] Analyze_EQ_Array = all("Analyzing answer");
        public string[] CalcBaselines_Array = all("Calculating baselines");
        public string[] AreYouA_Array = all("Are you a");
        public string[] Male_Array = all("male");
        public string[] Female_Array = all("female");
        public string[] Do_People_Array = all("Do people call you");
        public string[] Truthful_Array = all("Truthful");
        public string[] Lie_Array = all("Lie");
        public string[] Undetermined_Array = all("Undetermined");
        public string[] Pulse_Array = all("Pulse");
        public string[] SkinGalv_Array = all("Skin Galvanometry");
        public string[] Breath_Array = all("Breathing");
        public string[] BadBody_Array = all("Bad Body Language");
        public string[] PolyGraph_Connected_Array = all("Polygraph connected");
        public string[] PolyGraph_Not_Connected_Array = all("Polygraph not connected");
        public string[] Search_For_Array = all("Searching for polygraph...");
        public string[] Questions_Array = all("Questions");
        public string[] Case_Info_Array = all("Case Info");
        public string[] Exam_PrepTxt_Array = all("Exam Prep");
        public string[] ConnectHumanTxt_Array = all("Connect Subject");
        public string[] Connect_USBTxt_Array = all("Connect USB");
        public string[] Exam_Wizard_Array = all("Exam Wizard");
        public string[] Open_Interrogation_Array = all("Open Interrogation");

        /// <summary>
        /// Read as Instructions_Array[lang, n], with n from 0 to 2.
        /// </summary>
        public string[,] Instructions_Array = all(
            "Please sit still and look straight ahead.",
            "Breathe normally and keep your hands on your lap.",
            "Answer every question only with Yes or No.");

        /// <summary>
        /// Two lines, read as [lang, 0] and [lang, 1].
        /// </summary>
        public string[,] Exam_Complete_Array = all(
            "The exam is complete.",
            "Please stay seated while the sensors are removed.");

        /// <summary>
        /// Comparison questions that nearly everyone can truthfully answer Yes to.
        /// </summary>
        public string[,] BiasQuestions_Array = all(
            "Have you ever lied to get out of trouble?",
            "Have you ever taken something that did not belong to you?",
            "Have you ever said something bad about a friend behind their back?",
            "Have you ever broken a promise?",
            "Have you ever cheated at a game?",
            "Have you ever blamed someone else for something you did?",
            "Have you ever lied to someone who trusted you?",
            "Have you ever been late on purpose?",
            "Have you ever kept money that was not yours?",
            "Have you ever pretended to be sick?",
            "Have you ever driven faster than the speed limit?",
            "Have you ever read someone else's messages without asking?",
            "Have you ever forgotten a friend's birthday?",
            "Have you ever eaten food that was not yours?",
            "Have you ever lied about your age?",
            "Have you ever told a secret you promised to keep?");
    }
}
