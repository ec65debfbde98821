/*
 * Writes timestamped info and error lines to a log file under the user's application data, and
 * to the console.
 */
using System;
using System.IO;

namespace Pelrerio.Libs
{
    public static class swLog
    {
        private static readonly object gate = new object();

        public static string FilePath
        {
            get { return Path.Combine(swSettings.Folder, "log.txt"); }
        }

        public static void Info(string message) { write("INFO  " + message); }

        public static void Error(string where, Exception ex)
        {
            write("ERROR " + where + ": " + (ex == null ? "" : ex.GetType().Name + ": " + ex.Message));
        }

        private static void write(string line)
        {
            line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + line;
            Console.WriteLine(line);
            try
            {
                lock (gate) File.AppendAllText(FilePath, line + Environment.NewLine);
            }
            catch { }
        }
    }
}
