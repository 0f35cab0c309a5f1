using System;
using Winstaller.Sdk;

namespace Winstaller.Cli
{
    /// <summary>
    /// Logger of the command line: Info and Warning go to standard output, errors to standard
    /// error, Debug lines are not shown.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void Debug(string message)
        {
        }

        public void Info(string message) => Console.WriteLine(message);

        public void Warning(string message) => Console.WriteLine("Warning: " + message);

        public void Error(string message) => Console.Error.WriteLine("Error: " + message);

        /// <summary>
        /// The exception's message is reported by the caller, so only the context line is written.
        /// </summary>
        public void LogException(Exception ex, string message) => Console.Error.WriteLine("Error: " + message);
    }
}
