/*
 * Runs the uninstall on a worker thread. It takes the file system, registry and logger from the
 * context and fails if any is missing. It then finds install-manifest.json, reads it, and passes
 * it to UninstallerService.Remove. The manifest search tries a fixed order of folders and takes
 * the first that holds the file, so a manifest beside the running executable wins over every
 * registered or default location.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Context;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Models;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>The removal: finds install-manifest.json and takes away what it lists.</summary>
    public class UninstallStepService : IUninstallStep
    {
        public Task ExecuteAsync(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken)
        {
            return Task.Run(() => Execute(context, progress, cancellationToken), cancellationToken);
        }

        private static void Execute(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken)
        {
            var fileSystem = context.GetService<IFileSystem>() ?? throw new InvalidOperationException("The uninstall needs the service IFileSystem.");
            var registry = context.GetService<IRegistry>() ?? throw new InvalidOperationException("The uninstall needs the service IRegistry.");
            var logger = context.GetService<ILogger>() ?? throw new InvalidOperationException("The uninstall needs the service ILogger.");
            // A service registered in the context is reused; otherwise one is built from the
            // services fetched above.
            var uninstaller = context.GetService<UninstallerService>()
                              ?? new UninstallerService(fileSystem, registry, context.GetService<IShortcutManager>()!, logger);
            var resolver = context.GetService<IPathVariableResolver>();

            progress?.Report(new InstallationProgress(0, "Reading the installation manifest", null));
            // InstallerPath is the running executable, so an uninstall.exe inside the installation
            // folder finds its own manifest first.
            string manifestPath = FindManifest(context, fileSystem, registry, resolver, uninstaller.InstallerPath);
            logger.Info($"Uninstalling from manifest {manifestPath}");
            var manifest = JsonHelper.Deserialize<InstallManifest>(fileSystem.ReadAllText(manifestPath))
                           ?? throw new InvalidDataException($"The installation manifest {manifestPath} is empty.");
            // A manifest without an installation path takes the folder it was found in, and Remove
            // then uses that folder as the one to clear.
            if (string.IsNullOrEmpty(manifest.InstallationPath))
            {
                manifest.InstallationPath = Path.GetDirectoryName(manifestPath)!;
            }

            uninstaller.Remove(manifest, progress, cancellationToken);
        }

        /// <summary>
        /// Beside the running exe, in the context's folder, in the registry entry's
        /// InstallLocation (HKCU, then HKLM), then in the default folders.
        /// </summary>
        private static string FindManifest(IInstallerContext context, IFileSystem fileSystem, IRegistry registry, IPathVariableResolver? resolver, string runningExe)
        {
            // Without a resolver, placeholders such as %localappdata% stay unexpanded in the
            // candidate paths.
            Func<string, string> resolve = text => resolver != null ? resolver.Resolve(text) : text;
            var folders = new List<string?>();
            folders.Add(Path.GetDirectoryName(Path.GetFullPath(runningExe)));
            if (!string.IsNullOrWhiteSpace(context.InstallationPath))
            {
                folders.Add(resolve(context.InstallationPath));
            }

            if (!string.IsNullOrWhiteSpace(context.ProductCode))
            {
                string key = UninstallerService.GetUninstallKey(context.ProductCode);
                // HKCU (false) is listed before HKLM (true). A missing or non-string value becomes
                // null and is filtered out below.
                folders.Add(registry.GetValue(false, key, "InstallLocation") as string);
                folders.Add(registry.GetValue(true, key, "InstallLocation") as string);
            }

            // The configured InstallationDir names the default subfolder. When it is absent or
            // empty, %appname% is used, giving candidates such as %localappdata%\%appname%.
            string dir = context.Data.TryGetValue(ContextDataKeys.InstallationDir, out var d) && !string.IsNullOrEmpty(d) ? d : "%appname%";
            folders.Add(resolve(Path.Combine("%localappdata%", dir)));
            folders.Add(resolve(Path.Combine("%programfiles%", dir)));

            // Blank entries drop out. Each remaining folder gets normalized separators and the
            // manifest file name appended. Duplicates are kept, so the search order is unchanged.
            var candidates = folders.Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => Path.Combine(CopyService.NormalizeSeparators(f!), UninstallerService.ManifestFileName))
                .ToList();
            // The first candidate that exists wins. The error message lists each distinct path
            // once.
            return candidates.FirstOrDefault(fileSystem.FileExists)
                   ?? throw new FileNotFoundException(
                       $"The installation manifest ({UninstallerService.ManifestFileName}) was not found. Looked in: {string.Join(", ", candidates.Distinct())}",
                       UninstallerService.ManifestFileName);
        }
    }
}
