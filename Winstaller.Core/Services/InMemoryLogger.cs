/*
 * Collects log calls in a locked list, each tagged with its level and stamped with the local time
 * at the moment of logging, and later forwards them to another ILogger through Replay. Messages
 * below MinLogLevel are dropped when they are logged, so raising the level afterwards does not
 * remove lines already kept.
 */
using System;
using System.Collections.Generic;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>Buffers messages logged before the real logger exists; Replay hands them over.</summary>
    public class InMemoryLogger : ILogger
    {
        private readonly List<KeyValuePair<LogLevel, string>> _lines = new List<KeyValuePair<LogLevel, string>>();

        public LogLevel MinLogLevel { get; set; } = LogLevel.Info;
        public void Debug(string message) { Add(LogLevel.Debug, message); }
        public void Info(string message) { Add(LogLevel.Info, message); }
        public void Warning(string message) { Add(LogLevel.Warning, message); }
        public void Error(string message) { Add(LogLevel.Error, message); }
        public void LogException(Exception ex, string message) { Add(LogLevel.Error, message + Environment.NewLine + ex); }

        public void Replay(ILogger target)
        {
            List<KeyValuePair<LogLevel, string>> lines;
            lock (_lines)
            {
                // The list is copied under the lock so the target is called outside it, and
                // logging from other threads cannot change the list while it is walked.
                lines = new List<KeyValuePair<LogLevel, string>>(_lines);
            }
            foreach (var line in lines)
            {
                switch (line.Key)
                {
                    case LogLevel.Debug: target.Debug(line.Value); break;
                    case LogLevel.Info: target.Info(line.Value); break;
                    case LogLevel.Warning: target.Warning(line.Value); break;
                    // Error and any other level both go to Error; LogException lines were already
                    // stored as Error with the exception text appended.
                    default: target.Error(line.Value); break;
                }
            }
        }

        private void Add(LogLevel level, string message)
        {
            if (level < MinLogLevel) return;
            lock (_lines)
            {
                _lines.Add(new KeyValuePair<LogLevel, string>(level, $"[{DateTime.Now:HH:mm:ss}] {message}"));
            }
        }
    }
}
