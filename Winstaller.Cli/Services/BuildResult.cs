using System.Collections.Generic;

namespace Winstaller.Cli.Services
{
    /// <summary>
    /// Outcome of a build; InstallerPaths starts as an empty list, never null, so callers can add
    /// to it directly.
    /// </summary>
    public class BuildResult
    {
        public bool Success { get; set; }
        public bool ValidationPassed { get; set; }
        public string PayloadPath { get; set; }
        public string InstallerPath { get; set; }
        public string ConsoleInstallerPath { get; set; }
        public List<string> InstallerPaths { get; set; } = new List<string>();
        public string ErrorMessage { get; set; }
    }
}
