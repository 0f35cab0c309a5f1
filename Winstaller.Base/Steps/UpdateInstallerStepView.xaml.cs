/*
 * Installs an update of the installer itself on a background task when the view loads, showing
 * status, percentage and a timestamped log with all navigation buttons hidden. On success it waits
 * two seconds, starts the executable named by the updater's Run setting under the installation
 * path, and shuts the application down with exit code 0. On failure the user can retry the whole
 * InstallAsync call. Declining runs the InstallExecutor rollback when one is registered, waits
 * three seconds, and shuts down with exit code 1.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Winstaller.Core.Context;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;
using System.IO;

namespace Winstaller.Base.Steps;

/// <summary>
/// View for the UpdateInstallerStep step, acting as a progress dialog during replacement.
/// </summary>
public partial class UpdateInstallerStepView : StepViewBase
{
    private readonly UpdateInstallerStep _step;
    /// <summary>
    /// Its token is passed to every InstallAsync attempt.
    /// </summary>
    private readonly CancellationTokenSource _cts;

    public UpdateInstallerStepView(UpdateInstallerStep step)
    {
        InitializeComponent();
        _step = step;
        _cts = new CancellationTokenSource();
        Step = step;
        Loaded += UpdateInstallerStepView_Loaded;
    }

    private void UpdateInstallerStepView_Loaded(object sender, RoutedEventArgs e)
    {
        IsBackVisible = false;
        IsNextVisible = false;
        IsCancelVisible = false;

        // Set before the background task starts; it is cleared on success or in OnError.
        IsPerformingCriticalWork = true;

        // Falls back to English text when the lookup yields null, and Header and the title block
        // mirror the result.
        Title = LocalizationManager.GetString("Updater_Installing") ?? "Installing update...";
        Header = Title;
        TitleTextBlock.Text = Title;
        StatusTextBlock.Text = LocalizationManager.GetString("InstallStep_PreparingInstall") ?? "Preparing installation...";

        AppendLog(LocalizationManager.GetString("Updater_UpdateStarted"));

        // Start the update on a background task
        Task.Run(async () =>
        {
            // Each pass is one InstallAsync attempt. The loop ends after success, or after the
            // user declines to retry.
            while (true)
            {
                try
                {
                    // Report progress to the UI thread
                    var progress = new Progress<InstallationProgress>(p => Dispatcher.Invoke(() => UpdateProgress(p)));
                    // The Progress above is created on a thread-pool thread, which has no
                    // synchronization context, so its callbacks run on the pool. Each report is
                    // therefore pushed to the UI with a blocking Dispatcher.Invoke.
                    await _step.InstallAsync(_step.Context, progress, _cts.Token);

                    // Completed
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // On success the bar is forced to 100% whatever the last report said.
                        // After this block, the task pauses 2000 ms and then calls
                        // LaunchUpdatedAppAndExit on the UI thread.
                        IsPerformingCriticalWork = false;
                        InstallProgressBar.Value = 100;
                        ProgressTextBlock.Text = "100%";
                        StatusTextBlock.Text = LocalizationManager.GetString("InstallStep_InstallSuccess");
                        AppendLog(LocalizationManager.GetString("Updater_UpdateSucceeded"));
                    });

                    // Wait 2 seconds before restart
                    await Task.Delay(2000);

                    // Launch the updated executable
                    Dispatcher.Invoke(() => LaunchUpdatedAppAndExit());
                    break;
                }
                catch (Exception ex)
                {
                    bool retry = false;
                    await Dispatcher.InvokeAsync(() =>
                    {
                        var friendlyMsg = GetFriendlyErrorMessage(ex);
                        string title = LocalizationManager.GetString("Updater_Title") ?? "Software Update";
                        var dlg = new RetryDialog(Application.Current.MainWindow, friendlyMsg, title);
                        // Only an explicit true from ShowDialog counts as a retry; any other
                        // result leads to OnError.
                        if (dlg.ShowDialog() == true)
                        {
                            retry = true;
                            AppendLog(LocalizationManager.GetString("InstallStep_LogRetry") ?? "Retrying file operations...");
                        }
                    });

                    if (retry) continue;

                    await Dispatcher.InvokeAsync(() => OnError(ex));
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Runs on the UI thread for each report. A log line is appended only when LogMessage is
    /// non-empty.
    /// </summary>
    private void UpdateProgress(InstallationProgress progress)
    {
        StatusTextBlock.Text = progress.Status;
        InstallProgressBar.Value = progress.Percentage;
        ProgressTextBlock.Text = $"{progress.Percentage}%";

        if (!string.IsNullOrEmpty(progress.LogMessage))
        {
            AppendLog(progress.LogMessage);
        }
    }

    private string GetFriendlyErrorMessage(Exception ex)
        => StepErrorFormatter.Format(ex, "InstallStep_InstallError", "An error occurred during installation.");

    private void OnError(Exception ex)
    {
        // The error path clears the critical flag before starting rollback.
        IsPerformingCriticalWork = false;
        // Show friendly error message
        string friendlyMsg = GetFriendlyErrorMessage(ex);
        StatusTextBlock.Text = friendlyMsg;
        // If the InstallStep_ErrorLog template exists, it is formatted with the exception message;
        // otherwise Updater_Error is looked up with the message as its argument.
        AppendLog(LocalizationManager.GetString("InstallStep_ErrorLog") != null ? 
            string.Format(LocalizationManager.GetString("InstallStep_ErrorLog")!, ex.Message) : 
            LocalizationManager.GetString("Updater_Error", ex.Message));

        // Rollback runs off the UI thread and is skipped when no InstallExecutor is registered.
        // Either way, after a 3000 ms pause the application shuts down with exit code 1.
        Task.Run(async () =>
        {
            // Automatic rollback
            var logger = _step.Context.GetService<ILogger>();
            logger?.Info("Rolling back update installer due to error...");
            var executor = _step.Context.GetService<Winstaller.Core.Services.InstallExecutor>();
            if (executor != null)
            {
                await executor.ExecuteRollbackAsync(_step.Context);
            }

            // Wait, then shut down with error
            await Task.Delay(3000);
            Dispatcher.Invoke(() => Application.Current.Shutdown(1));
        });
    }

    /// <summary>
    /// Launch failures and a missing file are logged, not thrown, so the method always reaches the
    /// shutdown with exit code 0.
    /// </summary>
    private void LaunchUpdatedAppAndExit()
    {
        var logger = _step.Context.GetService<ILogger>();
        var config = _step.Context.GetService<InstallerConfig>();
        if (config.Updater != null && !string.IsNullOrEmpty(config.Updater.Run))
        {
            // Joins the installation path and Run; for example, C:\App and "app.exe" give
            // C:\App\app.exe, while a rooted Run value replaces the path entirely.
            string runPath = Path.Combine(_step.Context.InstallationPath, config.Updater.Run);
            if (File.Exists(runPath))
            {
                try
                {
                    logger.Info($"Launching updated application: {runPath}");
                    // UseShellExecute true lets the shell start the file; the new process is not
                    // awaited.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = runPath,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    logger.Error($"Failed to start updated application: {ex.Message}");
                }
            }
            else
            {
                logger.Error($"Updated application file not found at: {runPath}");
            }
        }

        // Close the installer process totally
        Dispatcher.Invoke(() => Application.Current.Shutdown(0));
    }

    /// <summary>
    /// Prefixes the entry with the local time as HH:mm:ss and scrolls the box to the newest line.
    /// </summary>
    private void AppendLog(string message)
    {
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        LogTextBox.AppendText($"[{timestamp}] {message}\n");
        LogTextBox.ScrollToEnd();
    }
}
