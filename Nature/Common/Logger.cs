/*
 * Appends one timestamped line per call to Nature.log in the site's App_Data folder. Writes are
 * serialized with a lock, and any failure is caught and written to standard error, so a call to
 * Log never throws.
 */
using System;
using System.IO;

namespace Nature.Common
{
    public static class Logger
    {
        public enum LEVEL { ERROR, WARNING, INFO, DEBUG }

        private static readonly object locker = new object();

        public static void Log(LEVEL level, string title, string message)
        {
            try
            {
                string folder = Path.Combine(FileUtil.SitePath(), "App_Data");
                // Example line: "<local time as yyyy-MM-dd HH:mm:ss> [WARNING] DBUpdater: PROBLEM
                // 7: <message>"; the enum value prints by its name.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + title + ": " + message + Environment.NewLine;
                lock (locker)
                {
                    // The lock only orders appends within this process, and CreateDirectory does
                    // nothing when the folder already exists.
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, "Nature.log"), line);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Nature.Common.Logger: " + ex.Message);
            }
        }
    }
}
