using System;

namespace Winstaller.Core.Configuration
{
    public class ConfigValidationException : Exception
    {
        public ConfigValidationException(string message) : base(message) { }
    }

    public static class ConfigLoader
    {
        public static InstallerConfig LoadFromFile(string path) { throw new NotImplementedException(); }
    }
}
