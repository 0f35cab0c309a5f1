using System;

namespace Winstaller.Cli.Services
{
    /// <summary>
    /// Raised for build failures, optionally wrapping the exception that caused them.
    /// </summary>
    public class BuildException : Exception
    {
        public BuildException(string message) : base(message) { }
        public BuildException(string message, Exception innerException) : base(message, innerException) { }
    }
}
