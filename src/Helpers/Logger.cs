/*
 * Appends timestamped, level-tagged lines to one log file that the whole process shares. The
 * static constructor fixes the file path once. Info, Warn and Error build the message text and
 * pass it to Write, which serializes appends under a lock and swallows any I/O failure.
 */
using System;
using System.IO;

namespace ZalnoRix.Helpers
{
    public static class Logger
    {
        private static readonly string _logFile;
        private static readonly object _lock = new object();

        /// <summary>
        /// Prefers a Logs folder under the machine-wide application data directory; if locating or
        /// creating it throws, the log file goes next to the executable instead.
        /// </summary>
        static Logger()
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "ZalnoRix", "Logs");

                if (!Directory.Exists(logDir))
                {
                    Directory.CreateDirectory(logDir);
                }

                _logFile = Path.Combine(logDir, "EasyPOS.log");
            }
            catch
            {
                _logFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EasyPOS.log");
            }
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Warn(string message, Exception ex = null)
        {
            // Only the exception message is kept here, while Error below also records the stack
            // trace.
            string details = ex == null ? message : $"{message}\nWarning Detail: {ex.Message}";
            Write("WARN", details);
        }

        public static void Error(string message, Exception ex = null)
        {
            string details = ex == null ? message : $"{message}\nException: {ex.Message}\nStackTrace: {ex.StackTrace}";
            Write("ERROR", details);
        }

        private static void Write(string level, string message)
        {
            // The shared lock stops lines from concurrent callers from interleaving within the
            // file.
            lock (_lock)
            {
                try
                {
                    string formatted = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}";
                    File.AppendAllText(_logFile, formatted + Environment.NewLine);
                }
                catch
                {
                    // Logging must never throw or crash the app
                }
            }
        }
    }
}
