/*
 * Runs an update in place. AutoUpdaterService finds the existing installation folder, and the
 * context's installation path and the "installation" variable are pointed at it. The installation
 * type recorded in its manifest is carried over, and the work is then handed to the IInstallStep
 * service. Start drives this on a background task. It ends the step with Next after launching the
 * app, or with Canceled after a rollback when anything throws.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Core.Context;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Services;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    /// <summary>
    /// The -auto-update-install run: replaces the files of the existing installation with this
    /// version's, through the install service (the writes are journaled for a rollback).
    /// </summary>
    [Step("updateinstaller")]
    [WindowsView("UpdateInstallerStepView")]
    public class UpdateInstallerStep : StepBase
    {
        /// <summary>
        /// The console has no view for this step: success starts the app and ends with Next;
        /// failure rolls back and ends with Canceled.
        /// </summary>
        public override void Start(object? parameter)
        {
            // The task is not awaited, so Start returns at once and the host learns the outcome
            // only through RaiseNext or RaiseCanceled. The Progress has no handler and the token
            // never cancels.
            _ = Task.Run(async () =>
            {
                var logger = Context.GetService<ILogger>();
                try
                {
                    await InstallAsync(Context, new Progress<InstallationProgress>(), CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    logger?.Error($"Update failed: {ex.Message}");
                    logger?.Info("Rolling back update installer due to error...");
                    // Rollback runs only when an InstallExecutor is registered; either way the
                    // step ends canceled.
                    var executor = Context.GetService<InstallExecutor>();
                    if (executor != null)
                    {
                        await executor.ExecuteRollbackAsync(Context).ConfigureAwait(false);
                    }
                    RaiseCanceled();
                    return;
                }

                logger?.Info("Update installed.");
                // The app is started from the updated folder with Updater.Run from the installer
                // configuration, which is null if either is missing, before the step signals Next.
                Context.GetService<AutoUpdaterService>()?.LaunchApp(Context.InstallationPath, Context.GetService<InstallerConfig>()?.Updater?.Run);
                RaiseNext();
            });
        }

        public async Task InstallAsync(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken)
        {
            // The null-forgiving ! means a missing AutoUpdaterService fails at its first use
            // below, and Start turns that exception into a rollback and Canceled.
            var updater = context.GetService<AutoUpdaterService>()!;
            var resolver = context.GetService<IPathVariableResolver>();
            string fallback = resolver?.Resolve(context.InstallationPath) ?? context.InstallationPath;
            string folder = updater.FindInstallationFolder(context.ProductCode, new EnvironmentService().GetInstallerPath(), fallback);

            // This is set before the install step runs, so that step and anything resolving the
            // installation variable write into the found folder rather than the fallback.
            context.InstallationPath = folder;
            resolver?.SetVariable("installation", folder);
            string? type = updater.ReadManifest(folder)?.InstallationType;
            // With no manifest or no type in it, any InstallationType already in the context data
            // is left as it was.
            if (!string.IsNullOrEmpty(type))
            {
                context.Data[ContextDataKeys.InstallationType] = type!;
            }
            context.GetService<ILogger>()?.Info($"Updating the installation in {folder}");

            await context.GetService<IInstallStep>()!.ExecuteAsync(context, progress, cancellationToken).ConfigureAwait(false);
        }
    }
}
