using System;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    public class InMemoryLogger : ILogger
    {
        public LogLevel MinLogLevel { get; set; } = LogLevel.Info;
        public void Debug(string message) { throw new NotImplementedException(); }
        public void Info(string message) { throw new NotImplementedException(); }
        public void Warning(string message) { throw new NotImplementedException(); }
        public void Error(string message) { throw new NotImplementedException(); }
        public void LogException(Exception ex, string message) { throw new NotImplementedException(); }
        public void Replay(ILogger target) { throw new NotImplementedException(); }
    }
}
