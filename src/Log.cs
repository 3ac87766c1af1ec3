using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace FloraSetup
{
    /// <summary>
    /// Append-only diagnostic log in the log directory as setup-YYYYMMDD.log, one file per day;
    /// files last written more than two weeks ago are deleted. All operations are best-effort:
    /// logging must never be the reason an install fails.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Serializes appends from multiple threads inside this process; other processes are not
        /// covered.
        /// </summary>
        private static readonly object Gate = new object();

        private static string file;

        /// <summary>
        /// Path of the file this process writes to, or null when the log could not be opened.
        /// </summary>
        public static string FilePath
        {
            get { return file; }
        }

        public static void Init()
        {
            try
            {
                Directory.CreateDirectory(Env.LogDir);
                // The date is taken once at startup, so a run that crosses midnight keeps writing
                // to the first day's file.
                file = Path.Combine(Env.LogDir, "setup-" + DateTime.Now.ToString("yyyyMMdd") + ".log");

                // Housekeeping: drop logs last written more than two weeks ago.
                foreach (string path in Directory.GetFiles(Env.LogDir, "setup-*.log"))
                {
                    // Age is measured by last write time, so a file still being appended to is
                    // kept.
                    if (File.GetLastWriteTime(path) < DateTime.Now.AddDays(-14))
                    {
                        try
                        {
                            File.Delete(path);
                        }
                        catch (Exception)
                        {
                            // Another process (or an earlier setup run) still holds it.
                        }
                    }
                }

                // Written after the file path is set, so this header is the first line from this
                // run.
                Info("---- FloraSetup " + Assembly.GetEntryAssembly().GetName().Version
                     + " started (pid " + System.Diagnostics.Process.GetCurrentProcess().Id + ") ----");
            }
            catch (Exception)
            {
                // A null path turns every later Write into a no-op, so a failing log never stops
                // setup.
                file = null;
            }
        }

        public static void Info(string message)
        {
            Write("INFO ", message);
        }

        public static void Error(string message, Exception ex)
        {
            // The exception's ToString is appended, so the log holds the type, message and stack
            // trace.
            Write("ERROR", message + (ex == null ? "" : ": " + ex));
        }

        private static void Write(string level, string message)
        {
            if (file == null)
            {
                return;
            }

            try
            {
                lock (Gate)
                {
                    // Opening and closing the file on every line keeps it readable, and lets it
                    // survive a crash, at the cost of speed.
                    File.AppendAllText(
                        file,
                        DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch (Exception)
            {
                // Logging is best-effort.
            }
        }
    }
}
