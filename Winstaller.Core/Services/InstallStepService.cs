/*
 * Runs the install on a thread-pool task. It takes every collaborator from the context, resolves
 * the installation folder, copies the content, creates shortcuts, and writes the uninstaller, the
 * manifest and, optionally, the registry entry, reporting progress at fixed percentages along the
 * way. All writes go through the InstallExecutor taken from the context. Commit is called only
 * after every step has succeeded, so an exception or cancellation before that point leaves the
 * journal uncommitted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Core.Context;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Models;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// The install: content, shortcuts, uninstaller (and updater copy), manifest and registry
    /// entry, every write journaled in the run's InstallExecutor.
    /// </summary>
    public class InstallStepService : IInstallStep
    {
        public Task ExecuteAsync(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken)
        {
            // The token is also passed to Task.Run, so a token cancelled before the task starts
            // gives a cancelled task without running Execute.
            return Task.Run(() => Execute(context, progress, cancellationToken), cancellationToken);
        }

        private static void Execute(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken)
        {
            // Every service is fetched before any work, so a missing one fails before anything is
            // written.
            var config = Require<InstallerConfig>(context);
            var copyService = Require<CopyService>(context);
            var postInstall = Require<PostInstallService>(context);
            var uninstaller = Require<UninstallerService>(context);
            var resolver = Require<IPathVariableResolver>(context);
            var journal = Require<InstallExecutor>(context);
            var logger = Require<ILogger>(context);

            // The path may still be a template (%localappdata%\%appname%) or a chosen folder.
            if (string.IsNullOrWhiteSpace(context.InstallationPath))
            {
                throw new InvalidOperationException("No installation folder was chosen.");
            }

            // Expands %name% tokens, then makes the path absolute; the result replaces the
            // context's path and becomes the %installation% variable for later resolves.
            string path = Path.GetFullPath(CopyService.NormalizeSeparators(resolver.Resolve(context.InstallationPath)));
            context.InstallationPath = path;
            resolver.SetVariable("installation", path);

            // A type chosen in the run's data wins over the config, and without either it is
            // "local"; only "system", in any case, makes the install machine-wide.
            string type = context.Data.TryGetValue(ContextDataKeys.InstallationType, out var chosen) ? chosen : config.Installation?.Type ?? "local";
            bool machineWide = string.Equals(type, "system", StringComparison.OrdinalIgnoreCase);
            // For any other context type, or when RegisterInRegistry yields null, config.Register
            // decides.
            bool register = (context as InstallerContext)?.RegisterInRegistry ?? config.Register;
            logger.Info($"{(context.IsUpdate ? "Updating" : "Installing")} {config.Name} {config.Version} into {path} ({(machineWide ? "system" : "local")})");

            progress?.Report(new InstallationProgress(0, "Copying files", $"Installing into {path}"));
            var files = copyService.CopyContent(path, journal, progress, cancellationToken);

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new InstallationProgress(82, "Creating shortcuts", null));
            var shortcuts = postInstall.CreateShortcuts(context, path, machineWide, journal);

            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new InstallationProgress(88, "Writing the uninstaller", null));
            uninstaller.InstallerPath = copyService.InstallerPath;
            files.AddRange(uninstaller.WriteUninstaller(config, path, journal));

            var manifest = new InstallManifest
            {
                AppName = config.Name,
                ProductCode = config.ProductCode,
                Version = config.Version,
                Publisher = config.Publisher,
                RunAsAdmin = config.RunAsAdmin,
                InstallationPath = path,
                InstallationType = machineWide ? "system" : "local",
                Registered = register,
                Files = files,
                Directories = ManifestDirectories(path, files, journal.CreatedDirectories),
                Shortcuts = shortcuts,
                Uninstaller = UninstallerService.UninstallerFileName,
                UninstallSteps = config.UninstallSteps
            };
            progress?.Report(new InstallationProgress(94, "Writing the manifest", null));
            uninstaller.WriteManifest(manifest, journal);

            if (register)
            {
                progress?.Report(new InstallationProgress(97, "Registering", null));
                uninstaller.Register(config, path, machineWide);
            }

            // This is the last journal call; if any step above throws or is cancelled, it is never
            // reached.
            journal.Commit();
            progress?.Report(new InstallationProgress(100, "Done", $"Installed {files.Count} file(s)"));
        }

        /// <summary>
        /// Every folder the files sit in below the installation folder (so an update's manifest
        /// lists them too), plus the folders this run created.
        /// </summary>
        private static List<string> ManifestDirectories(string path, IEnumerable<string> files, IEnumerable<string> created)
        {
            // Starts from the folders this run created, then adds each ancestor of every file that
            // lies strictly below path. Example: path C:\App and file C:\App\bin\x\a.dll add
            // C:\App\bin\x and C:\App\bin, but not C:\App.
            var result = new List<string>(created);
            foreach (var file in files)
            {
                // The length check excludes path itself; the loop ends on leaving path, or at a
                // root, where GetDirectoryName gives null.
                for (string? dir = Path.GetDirectoryName(file); dir != null && dir.Length > path.Length && dir.StartsWith(path, StringComparison.OrdinalIgnoreCase); dir = Path.GetDirectoryName(dir))
                {
                    result.Add(dir);
                }
            }

            // Duplicates from shared ancestors and created folders are dropped, ignoring case.
            return result.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        private static T Require<T>(IInstallerContext context) where T : class
        {
            // Throws with the missing type's name, for example "The install needs the service
            // CopyService."
            return context.GetService<T>() ?? throw new InvalidOperationException($"The install needs the service {typeof(T).Name}.");
        }
    }
}
