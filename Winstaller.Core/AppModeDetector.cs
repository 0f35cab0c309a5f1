using System;
using System.IO;
using System.Linq;
using Winstaller.Core.Configuration;
using Winstaller.Core.Services;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core
{
    /// <summary>
    /// The run's mode from the arguments and the executable's file name: uninstall.exe or
    /// -uninstall uninstalls; updater.exe with an updater configured checks for updates.
    /// </summary>
    public class AppModeDetector
    {
        /// <summary>The registry is not consulted: the file name and arguments decide.</summary>
        public AppModeDetector(IRegistry registry)
        {
        }

        public AppMode DetectMode(string exePath, InstallerConfig config, string[] args)
        {
            string fileName = Path.GetFileName(exePath ?? string.Empty);
            if (args.Contains("-uninstall") || string.Equals(fileName, UninstallerService.UninstallerFileName, StringComparison.OrdinalIgnoreCase))
            {
                return AppMode.Uninstall;
            }
            if (config.Updater != null && string.Equals(fileName, UninstallerService.UpdaterFileName, StringComparison.OrdinalIgnoreCase))
            {
                return AppMode.AutoUpdater;
            }
            return AppMode.Install;
        }
    }
}
