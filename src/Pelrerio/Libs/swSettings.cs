/*
 * Program settings as key=value lines in settings.txt under the user's application data; every
 * Set is written straight back to the file.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Pelrerio.Libs
{
    public static class swSettings
    {
        /// <summary>
        /// Null until the first Get or Set, then filled once from the file; later outside edits to
        /// the file are not seen.
        /// </summary>
        private static Dictionary<string, string> values;

        public static string Folder
        {
            get
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "USBPolygraph2");
                // Each access makes sure the folder exists; CreateDirectory does nothing when it
                // does.
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        private static string FilePath { get { return Path.Combine(Folder, "settings.txt"); } }

        public static string Get(string key, string def)
        {
            // Locking on the type guards both the cached dictionary and the file.
            lock (typeof(swSettings))
            {
                load();
                string v;
                return values.TryGetValue(key, out v) ? v : def;
            }
        }

        public static void Set(string key, string value)
        {
            lock (typeof(swSettings))
            {
                load();
                // A null value is stored as the empty string.
                values[key] = value ?? "";
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in values)
                    lines.Add(kv.Key + "=" + kv.Value.Replace("\r", " ").Replace("\n", " "));
                File.WriteAllLines(FilePath, lines.ToArray());
            }
        }

        private static void load()
        {
            if (values != null) return;
            values = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return;
            foreach (string line in File.ReadAllLines(FilePath))
            {
                int eq = line.IndexOf('=');
                // Splits at the first '=', so "a=b=c" gives key "a" and value "b=c"; lines without
                // '=' or with an empty key are skipped, and a later duplicate key wins.
                if (eq > 0) values[line.Substring(0, eq)] = line.Substring(eq + 1);
            }
        }
    }
}
