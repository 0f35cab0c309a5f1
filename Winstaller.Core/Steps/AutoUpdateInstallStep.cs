/*
 * Performs the updater's check. It compares the installed version with the version the feed
 * reports, then either launches the installed application or downloads the newer installer and
 * starts it with -auto-update-install. A failed check also launches the application, and every
 * path except cancellation raises Next. Start runs the check in the background for console use. A
 * view can instead call RunUpdateCheckAsync with its own progress, status and critical-work
 * callbacks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Services;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    /// <summary>
    /// The updater run: checks the feed, and either starts the app or downloads and starts the
    /// newer installer with -auto-update-install. Every path ends with Next.
    /// </summary>
    [Step("autoupdateinstall", "auto-update-install")]
    [WindowsView("AutoUpdateInstallStepView")]
    public class AutoUpdateInstallStep : StepBase
    {
        /// <summary>The console has no view for this step: the check runs here without UI.</summary>
        public override void Start(object? parameter)
        {
            // Start returns at once. RunUpdateCheckAsync handles its own exceptions, progress is
            // discarded, and status lines are printed only when the run is not silent.
            _ = Task.Run(() => RunUpdateCheckAsync(
                new Progress<int>(),
                status =>
                {
                    if (!Context.IsSilent) Console.WriteLine(status);
                },
                CancellationToken.None,
                _ => { }));
        }

        public void LaunchApp()
        {
            var config = Context.GetService<InstallerConfig>();
            Context.GetService<AutoUpdaterService>()?.LaunchApp(GetInstallationFolder(), config?.Updater?.Run);
        }

        public async Task RunUpdateCheckAsync(IProgress<int> progress, Action<string> onStatus, CancellationToken cancellationToken, Action<bool> onCriticalWork)
        {
            var config = Context.GetService<InstallerConfig>()!;
            var logger = Context.GetService<ILogger>();
            var updater = Context.GetService<AutoUpdaterService>()!;
            var pending = Context.GetService<IPendingUpdateManager>()!;

            try
            {
                onStatus(Text("Updater_Checking", "Checking for updates..."));
                // The installed version is read before the pending update is cleared and before
                // any network call.
                string installed = updater.GetInstalledVersion(config, GetInstallationFolder());
                // Whatever an earlier check downloaded has run by now.
                pending.Clear(config.ProductCode);

                var feed = await updater.ReadFeedAsync(config.Updater?.Url ?? string.Empty, cancellationToken).ConfigureAwait(false);
                // A feed version equal to or older than the installed one counts as up to date.
                // For example, 1.2.0 against 1.2.0 compares to 0, so the app is launched.
                if (AutoUpdaterService.CompareVersions(feed.Version, installed) <= 0)
                {
                    logger?.Info($"Installed version {installed} is up to date (feed: {feed.Version}).");
                    onStatus("The application is up to date.");
                    LaunchApp();
                    RaiseNext();
                    return;
                }

                onStatus($"Downloading version {feed.Version}...");
                // The download name comes from the URL path. /files/app-2.0.exe gives app-2.0.exe,
                // while a path ending in a slash gives an empty name and falls back to setup.exe.
                string fileName = Path.GetFileName(new Uri(feed.Url).LocalPath);
                string installerPath = pending.GetUpdatePath(config.ProductCode, feed.Version, string.IsNullOrEmpty(fileName) ? "setup.exe" : fileName);
                await updater.DownloadAsync(feed.Url, installerPath, progress, cancellationToken).ConfigureAwait(false);

                onStatus($"Starting the update to version {feed.Version}...");
                // onCriticalWork(true) brackets only the process start, and the finally clears it
                // even if the start throws.
                onCriticalWork(true);
                try
                {
                    logger?.Info($"Starting update installer {installerPath}");
                    // The downloaded installer is started through the shell, and -silent is passed
                    // on when this run is silent.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = installerPath,
                        Arguments = Context.IsSilent ? "-auto-update-install -silent" : "-auto-update-install",
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(installerPath)
                    });
                }
                finally
                {
                    onCriticalWork(false);
                }
                RaiseNext();
            }
            catch (Exception ex)
            {
                // A cancelled check belongs to the view, which launches the app itself.
                if (cancellationToken.IsCancellationRequested)
                {
                    // No status, app launch or Next happens here. This path also covers a failure
                    // that occurs after cancellation was requested.
                    return;
                }
                logger?.Error($"Update check failed: {ex.Message}");
                // The exception message is passed as a format argument to the localized string,
                // with the English text as fallback.
                onStatus(Text("Updater_Error", "Update failed: " + ex.Message, ex.Message));
                LaunchApp();
                RaiseNext();
            }
        }

        /// <summary>
        /// Beside the updater when it runs from the installation folder, else the registered
        /// InstallLocation, else the configured installation path resolved.
        /// </summary>
        private string GetInstallationFolder()
        {
            var config = Context.GetService<InstallerConfig>();
            // The context's installation path is resolved when a resolver exists; otherwise it is
            // used as written.
            string fallback = Context.GetService<IPathVariableResolver>()?.Resolve(Context.InstallationPath) ?? Context.InstallationPath;
            return Context.GetService<AutoUpdaterService>()!.FindInstallationFolder(config?.ProductCode ?? Context.ProductCode, new EnvironmentService().GetInstallerPath(), fallback);
        }

        private static string Text(string key, string fallback, params object[] args)
        {
            string text = LocalizationManager.GetString(key, args);
            // A missing translation may come back empty or as the key itself, and both cases fall
            // back to the given English text.
            return string.IsNullOrEmpty(text) || text == key ? fallback : text;
        }
    }
}
