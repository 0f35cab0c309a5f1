using System;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    public class FileLogger : ILogger
    {
        public FileLogger(string normalizedName, LogLevel minLevel, bool isElevatedOrAutoUpdate) { throw new NotImplementedException(); }
        public string LogFilePath { get; } = string.Empty;
        public void Debug(string message) { throw new NotImplementedException(); }
        public void Info(string message) { throw new NotImplementedException(); }
        public void Warning(string message) { throw new NotImplementedException(); }
        public void Error(string message) { throw new NotImplementedException(); }
        public void LogException(Exception ex, string message) { throw new NotImplementedException(); }
    }
}
