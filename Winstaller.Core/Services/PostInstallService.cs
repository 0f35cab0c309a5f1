using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Winstaller.Core.Configuration;
using Winstaller.Core.Context;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>The shortcuts of an install: desktop and Start menu, as configured and chosen.</summary>
    public class PostInstallService
    {
        private readonly InstallerConfig _config;
        private readonly IFileSystem _fileSystem;
        private readonly IShortcutManager _shortcutManager;
        private readonly ILogger _logger;
        private readonly EnvironmentService _environment;

        public PostInstallService(InstallerConfig config, IFileSystem fileSystem, IRegistry registry, IShortcutManager shortcutManager, ILogger logger, EnvironmentService environment)
        {
            _config = config;
            _fileSystem = fileSystem;
            _shortcutManager = shortcutManager;
            _logger = logger;
            _environment = environment;
        }

        /// <summary>Creates the wanted shortcuts to files below installationPath; returns the .lnk paths.</summary>
        public List<string> CreateShortcuts(IInstallerContext context, string installationPath, bool machineWide, InstallExecutor journal)
        {
            var created = new List<string>();
            var desktop = _config.Shortcut?.Desktop;
            if (desktop != null && IsWanted(context, ContextDataKeys.ShortcutDesktop, desktop))
            {
                Create(desktop, _environment.GetDesktopFolder(machineWide), installationPath, journal, created);
            }

            var menu = _config.Shortcut?.Menu;
            if (menu != null && IsWanted(context, ContextDataKeys.ShortcutStartMenu, menu))
            {
                Create(menu, _environment.GetProgramsFolder(machineWide), installationPath, journal, created);
            }

            return created;
        }

        /// <summary>The choice saved by the install-type page, else the configured default, else true.</summary>
        private static bool IsWanted(IInstallerContext context, string key, ShortcutEntry entry)
        {
            if (context.Data.TryGetValue(key, out var saved) && bool.TryParse(saved, out bool chosen))
            {
                return chosen;
            }
            return entry.Default ?? true;
        }

        private void Create(ShortcutEntry entry, string folder, string installationPath, InstallExecutor journal, List<string> created)
        {
            if (string.IsNullOrWhiteSpace(entry.Destination) || string.IsNullOrEmpty(folder))
            {
                _logger.Warning("Shortcut skipped: no target file or no folder for it.");
                return;
            }

            string target = Path.GetFullPath(Path.Combine(installationPath, CopyService.NormalizeSeparators(entry.Destination!)));
            string name = string.Concat(_config.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            string shortcut = Path.Combine(folder, name + ".lnk");
            journal.EnsureDirectory(_fileSystem, folder);
            journal.RecordFileWrite(shortcut);
            _shortcutManager.CreateShortcut(shortcut, target, null, Path.GetDirectoryName(target), _config.Name, null);
            created.Add(shortcut);
            _logger.Info($"Shortcut created: {shortcut} -> {target}");
        }
    }
}
