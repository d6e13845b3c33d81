/*
 * Appends each message as one line, "timestamp [type] message", to a file named after today's
 * local date in a Logs folder beside the program. A process-wide lock serialises the appends and
 * creates the folder on demand.
 */
using System;
using System.IO;

namespace ToolsBag.SysLog
{
    /// <summary>
    /// Appends timestamped lines to a log file in the Logs folder beside the program
    /// </summary>
    public static class LogMessager
    {
        public enum LogMessageType
        {
            Info,
            Debug,
            Error
        }

        private static readonly object _lock = new object();

        public static string LogFile
        {
            get
            {
                // Recomputed on each read, so writes after local midnight go to the next day's
                // file.
                return Path.Combine(AppContext.BaseDirectory, "Logs", DateTime.Now.ToString("yyyyMMdd") + ".log");
            }
        }

        public static void WriteInfo(string message)
        {
            Write(message, LogMessageType.Info);
        }

        public static void WriteDebug(string message)
        {
            Write(message, LogMessageType.Debug);
        }

        public static void Write(string message, LogMessageType type)
        {
            lock (_lock)
            {
                // The path is read once inside the lock, so the folder creation and the append use
                // the same file.
                string path = LogFile;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, type, message, Environment.NewLine));
            }
        }
    }
}
