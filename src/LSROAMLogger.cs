using ITHit.WebDAV.Server;
using System;
using System.IO;

namespace ROAM_WebDAV_Outlook
{
    /// <summary>
    /// The engine's logger: appends timestamped lines to one file in LogDirectory while logging is
    /// enabled, debug lines only when debug is enabled too. Calls from many listener threads are
    /// written one at a time.
    /// </summary>
    public class LSROAMLogger : ILogger
    {
        private const string LogFilename = "ROAM_WebDAV_Outlook.log";
        private readonly object fileLock = new object();

        public string LogDirectory { get; set; }
        public bool IsLoggingEnabled { get; set; }
        public bool IsDebugEnabled { get; set; }

        public void LogError(string message, Exception exception)
        {
            WriteLine("ERROR", exception == null ? message : message + Environment.NewLine + exception);
        }

        public void LogDebug(string message)
        {
            if (IsDebugEnabled)
            {
                WriteLine("DEBUG", message);
            }
        }

        private void WriteLine(string level, string message)
        {
            if (!IsLoggingEnabled || string.IsNullOrEmpty(LogDirectory))
            {
                return;
            }
            lock (fileLock)
            {
                File.AppendAllText(Path.Combine(LogDirectory, LogFilename),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + level + " " + message + Environment.NewLine);
            }
        }
    }
}
