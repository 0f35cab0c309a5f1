/*
 * Writes filtered log lines to one file per run. The constructor fixes the path and tries to
 * create the folder once. Each level method goes through Write, which drops messages below the
 * minimum level, stamps the local time and the upper-cased level, and appends the line under a
 * lock that every instance shares. Any failure to create the folder or write the file is
 * swallowed, so a logger can never throw into the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// Appends lines "yyyy-MM-dd HH:mm:ss [LEVEL] message" to &lt;TEMP&gt;/winstaller/logs/&lt;name&gt;.log,
    /// or &lt;name&gt;_&lt;pid&gt;.log for elevated and auto-update runs, which run beside their parent.
    /// </summary>
    public class FileLogger : ILogger
    {
        /// <summary>
        /// Static, so every FileLogger in the process takes turns appending, including elevated and
        /// normal loggers that point at the same file.
        /// </summary>
        private static readonly object WriteLock = new object();
        private readonly LogLevel _minLevel;

        public FileLogger(string normalizedName, LogLevel minLevel, bool isElevatedOrAutoUpdate)
        {
            _minLevel = minLevel;
            string dir = Path.Combine(Path.GetTempPath(), "winstaller", "logs");
            // The process id keeps a child run out of its parent's file: name "My-App" with pid
            // 4120 gives "My-App_4120.log".
            string fileName = isElevatedOrAutoUpdate
                ? $"{normalizedName}_{Process.GetCurrentProcess().Id}.log"
                : normalizedName + ".log";
            LogFilePath = Path.Combine(dir, fileName);
            try
            {
                Directory.CreateDirectory(dir);
            }
            catch (Exception)
            {
                // A log folder that cannot be created leaves the run without a file log.
            }
        }

        public string LogFilePath { get; } = string.Empty;
        public void Debug(string message) { Write(LogLevel.Debug, message); }
        public void Info(string message) { Write(LogLevel.Info, message); }
        public void Warning(string message) { Write(LogLevel.Warning, message); }
        public void Error(string message) { Write(LogLevel.Error, message); }
        /// <summary>
        /// The exception's ToString, with its stack trace, goes on the lines after the message, all
        /// under one Error timestamp.
        /// </summary>
        public void LogException(Exception ex, string message) { Write(LogLevel.Error, message + Environment.NewLine + ex); }

        private void Write(LogLevel level, string message)
        {
            // Compares the enum values, so with an Info minimum a Debug call returns here and
            // writes nothing.
            if (level < _minLevel) return;
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level.ToString().ToUpperInvariant()}] {message}{Environment.NewLine}";
            lock (WriteLock)
            {
                try
                {
                    // No byte-order mark is written, so a new file starts directly with its first
                    // log line.
                    File.AppendAllText(LogFilePath, line, new UTF8Encoding(false));
                }
                catch (Exception)
                {
                    // Logging never stops the install.
                }
            }
        }
    }
}
