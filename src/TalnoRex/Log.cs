/*
 * Appends one timestamped line per message, tagged with its level, to the log file that
 * HardwareService.GetLogFilePath names. ClearLogs empties that file at the start of each run.
 */
using System;
using System.IO;

namespace TalnoRex
{
    public static class Log
    {
        private static readonly object _sync = new object();

        public static void Info(string message) => Write("INFO", message);
        public static void Warning(string message) => Write("WARNING", message);
        public static void Error(string message) => Write("ERROR", message);
        public static void Debug(string message) => Write("DEBUG", message);

        public static void ClearLogs()
        {
            lock (_sync)
            {
                File.WriteAllText(HardwareService.GetLogFilePath(), string.Empty);
            }
        }

        private static void Write(string level, string message)
        {
            lock (_sync)
            {
                File.AppendAllText(HardwareService.GetLogFilePath(),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
            }
        }
    }
}
