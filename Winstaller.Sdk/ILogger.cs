using System;

namespace Winstaller.Sdk
{
    /// <summary>
    /// Severity of a log line, lowest first; a logger drops lines below its minimum.
    /// </summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    /// <summary>
    /// Logging surface shared by the builder, the installers and plugins.
    /// </summary>
    public interface ILogger
    {
        void Debug(string message);
        void Info(string message);
        void Warning(string message);
        void Error(string message);
        void LogException(Exception ex, string message);
    }
}
