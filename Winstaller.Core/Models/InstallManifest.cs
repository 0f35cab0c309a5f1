using System.Collections.Generic;
using Winstaller.Core.Configuration;

namespace Winstaller.Core.Models
{
    /// <summary>
    /// install-manifest.json, written into the installation folder at install time and read back
    /// by the uninstaller: what was installed, where, and how to remove it.
    /// </summary>
    public class InstallManifest
    {
        public string AppName { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string? Publisher { get; set; }
        public bool RunAsAdmin { get; set; }
        public string InstallationPath { get; set; } = string.Empty;
        /// <summary>"local" or "system".</summary>
        public string InstallationType { get; set; } = "local";
        public bool Registered { get; set; }
        /// <summary>Installed files, absolute paths.</summary>
        public List<string> Files { get; set; } = new List<string>();
        /// <summary>Folders created by the install, absolute paths.</summary>
        public List<string> Directories { get; set; } = new List<string>();
        /// <summary>Shortcut files (.lnk) created, absolute paths.</summary>
        public List<string> Shortcuts { get; set; } = new List<string>();
        /// <summary>The uninstaller's file name inside the installation folder.</summary>
        public string? Uninstaller { get; set; }
        public List<StepConfig>? UninstallSteps { get; set; }
    }
}
