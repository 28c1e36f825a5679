using System;
using System.Diagnostics;
using System.IO;

namespace jalvitix.Services
{
    /// <summary>
    /// Appends timestamped lines to the app's log file under LocalApplicationData and to Trace.
    /// Never throws: a log line that can't be written is dropped.
    /// </summary>
    public static class CrashLogger
    {
        /// <summary>
        /// The lock serializes appends from threads in this process only. Other processes writing
        /// the same file are not coordinated.
        /// </summary>
        private static readonly object _lock = new();

        public static string GetLogFilePath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "landedex", "jalvitix", "logs");
            return Path.Combine(dir, "jalvitix.log");
        }

        public static void LogInfo(string message, string source) => Write("INFO", source, message);

        public static void LogError(string message, string source) => Write("ERROR", source, message);

        public static void LogException(Exception ex, string context) => Write("EXCEPTION", context, ex.ToString());

        public static void LogCriticalException(Exception ex, string context) => Write("CRITICAL", context, ex.ToString());

        private static void Write(string level, string source, string message)
        {
            // The timestamp is local time taken before the lock, so lines from concurrent threads
            // can land in the file slightly out of timestamp order.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] [{source}] {message}";
            try
            {
                // Trace gets the line before the file is touched, so it still appears when the
                // file write fails.
                Trace.WriteLine(line);
                lock (_lock)
                {
                    var path = GetLogFilePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.AppendAllText(path, line + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
