/*
 * Starts an uninstall step on a background task as soon as the view loads, and shows its status,
 * percentage and a timestamped log. Every failure offers a retry dialog. Progress reaches the UI
 * through a ThrottledUiProgress set to a 50 ms interval, which calls UpdateProgressBatch.
 * OnComplete sets the _uninstallComplete flag, and OnNext and OnFinish do nothing until it is set.
 * A single token source is shared by every attempt, and a cancellation exception that reaches
 * OnError ends with RaiseCanceled instead of an error dialog. IsPerformingCriticalWork stays true
 * from the start until OnComplete or OnError clears it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Text;
using Winstaller.Base.Services;
using Winstaller.Core.Configuration;
using Winstaller.Core.Context;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Base.Steps;

/// <summary>
/// View for the UninstallStep step using SDK StepView.
/// </summary>
public partial class UninstallStepView : StepViewBase
{
    private readonly UninstallStep _step;
    /// <summary>
    /// Set only by OnComplete; it gates OnNext and OnFinish.
    /// </summary>
    private bool _uninstallComplete = false;
    /// <summary>
    /// Set true when the background run starts and false only in OnError; OnCancel raises Canceled
    /// directly only while it is false.
    /// </summary>
    private bool _isUninstalling;
    /// <summary>
    /// Created once per view; every attempt receives its token, so after OnCancel cancels it a
    /// retried attempt gets an already-cancelled token.
    /// </summary>
    private readonly CancellationTokenSource _cts;

    public UninstallStepView(UninstallStep step)
    {
        InitializeComponent();
        _step = step;
        _cts = new CancellationTokenSource();
        Step = step;
        Loaded += UninstallStepView_Loaded;
    }

    private void UninstallStepView_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
        DetailsLabel.Content = LocalizationManager.GetString("InstallStep_DetailsLabel");

        Title = LocalizationManager.GetString("InstallStep_UninstallingTitle");
        Header = LocalizationManager.GetString("InstallStep_UninstallingTitle");

        StatusTextBlock.Text = LocalizationManager.GetString("InstallStep_PreparingUninstall");
        AppendLog(LocalizationManager.GetString("InstallStep_UninstallStarted"));

        HeaderTextBlock.Text = Header;

        // Handle details visibility from configuration (default: hidden)
        bool showDetails = false;
        if (_step.Config != null)
        {
            // Four key spellings are checked in this order and the first one present wins. A bool
            // value is used as is; any other value is parsed from its string form, so "True" or
            // "false" work, and an unparsable value leaves details hidden.
            if (_step.Config.Properties.TryGetValue("showdetails", out var detailsValue) ||
                _step.Config.Properties.TryGetValue("showDetails", out detailsValue) ||
                _step.Config.Properties.TryGetValue("showlogs", out detailsValue) ||
                _step.Config.Properties.TryGetValue("showLogs", out detailsValue))
            {
                if (detailsValue is bool b)
                    showDetails = b;
                else if (bool.TryParse(detailsValue?.ToString(), out bool parsed))
                    showDetails = parsed;
            }
        }
        SetDetailsVisibility(showDetails);

        // Flips the log pane relative to its current visibility and animates the chevron, unlike
        // the initial call, which sets the angle directly.
        ToggleDetailsButton.Click += (s, ev) =>
        {
            bool currentlyVisible = LogTextBox.Visibility == Visibility.Visible;
            SetDetailsVisibility(!currentlyVisible, animate: true);
        };

        // Layout
        IsBackVisible = false;
        // Back and Cancel stay hidden and Next is shown disabled until OnComplete enables it or
        // replaces it with Finish.
        IsCancelVisible = false;
        IsCancelEnabled = false;
        IsNextVisible = true;
        IsNextEnabled = false;
        IsFinishVisible = false;

        // Start uninstall
        _isUninstalling = true;
        IsPerformingCriticalWork = true;
        // Each pass of the loop runs one full ExecuteAsync attempt on a thread-pool thread. All UI
        // work is marshalled through the dispatcher, and the loop exits after success or after the
        // user declines to retry.
        Task.Run(async () =>
        {
            while (true)
            {
                // A new throttle is built for each attempt, with UpdateProgressBatch as the
                // callback it applies updates through.
                var throttle = new ThrottledUiProgress(this, UpdateProgressBatch, intervalMs: 50);
                try
                {
                    await _step.ExecuteAsync(_step.Context, throttle, _cts.Token);
                    await Dispatcher.InvokeAsync(OnComplete);
                    break;
                }
                catch (Exception ex)
                {
                    bool retry = false;
                    // The dialog has to run on the UI thread. The retry flag is written inside
                    // this lambda and read only after the await has finished.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        string title = LocalizationManager.GetString("InstallStep_UninstallingTitle");
                        string msg = GetFriendlyErrorMessage(ex);

                        // Uses the context's dialog service when one is registered, otherwise a
                        // RetryDialog owned by the main window; in both cases true means retry.
                        var dialogService = _step.Context.GetService<Winstaller.Sdk.Services.IDialogService>();
                        if (dialogService != null)
                        {
                            retry = dialogService.ShowRetry(msg, title);
                        }
                        else
                        {
                            // Fallback to manual dialog
                            var dlg = new RetryDialog(Application.Current.MainWindow, msg, title);
                            retry = dlg.ShowDialog() == true;
                        }

                        if (retry)
                        {
                            AppendLog(LocalizationManager.GetString("InstallStep_LogRetry"));
                        }
                    });

                    // Retrying restarts the loop with a new throttle; otherwise OnError runs once
                    // on the UI thread and the task ends.
                    if (retry) continue;

                    await Dispatcher.InvokeAsync(() => OnError(ex));
                    break;
                }
            }
        });
    }

    /// <summary>
    /// Applies one batch on the UI thread. A null progress skips the status and bar, leaving only
    /// the log lines to append.
    /// </summary>
    private void UpdateProgressBatch(
        InstallationProgress? progress,
        IReadOnlyList<string> logs)
    {
        if (progress is not null)
        {
            StatusTextBlock.Text = progress.Status;
            InstallProgressBar.Value = progress.Percentage;
            ProgressTextBlock.Text = $"{progress.Percentage}%";
        }

        // Matches only a non-null list with at least one entry, so an empty batch appends nothing.
        if (logs is { Count: > 0 })
            AppendLogs(logs);
    }

    private void OnComplete()
    {
        _uninstallComplete = true;
        IsPerformingCriticalWork = false;
        InstallProgressBar.Value = 100;
        ProgressTextBlock.Text = "100%";

        StatusTextBlock.Text = LocalizationManager.GetString("Message_UninstallSuccess");
        AppendLog(LocalizationManager.GetString("InstallStep_UninstallCompletedLog"));

        // Finish replaces Next only when this is the last step. For example, CurrentStep 3 of
        // TotalSteps 3 shows Finish, while 2 of 3 just enables Next.
        if (_step.CurrentStep == _step.TotalSteps)
        {
            IsNextVisible = false;
            IsFinishVisible = true;
            IsFinishEnabled = true;
        }
        else
        {
            IsNextEnabled = true;
        }
        IsCancelEnabled = false;
    }

    private string GetFriendlyErrorMessage(Exception ex)
        => StepErrorFormatter.Format(ex, "InstallStep_UninstallError", "Uninstallation error!");

    /// <summary>
    /// TaskCanceledException derives from OperationCanceledException, so both raise Canceled with
    /// no dialog. Any other error shows an OK error dialog through the dialog service or
    /// AlertDialog, then enables Cancel.
    /// </summary>
    private void OnError(Exception ex)
    {
        IsPerformingCriticalWork = false;
        _isUninstalling = false;
        var errorMsg = GetFriendlyErrorMessage(ex);
        StatusTextBlock.Text = errorMsg;
        // The localized error template is formatted with the raw exception message, while the
        // status line shows the friendly text.
        AppendLog(LocalizationManager.GetString("InstallStep_ErrorLog", ex.Message));

        // Handle cancellation
        if (ex is OperationCanceledException or TaskCanceledException)
        {
            _step.RaiseCanceled();
            return;
        }

        // Show error using unified dialog service
        var dialogService = _step.Context.GetService<Winstaller.Sdk.Services.IDialogService>();
        if (dialogService != null)
        {
            dialogService.Show(errorMsg, LocalizationManager.GetString("App_Error") ?? "Error",
                Winstaller.Sdk.Services.DialogButton.OK,
                Winstaller.Sdk.Services.DialogIcon.Error);
        }
        else
        {
            AlertDialog.Show(Application.Current.MainWindow, errorMsg,
                LocalizationManager.GetString("App_Error") ?? "Error",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }

        IsCancelEnabled = true;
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

    /// <summary>
    /// Every line in a batch shares one timestamp and is appended in a single call. The builder's
    /// capacity assumes 64 characters per line, so 10 messages start with room for 640.
    /// </summary>
    private void AppendLogs(IReadOnlyList<string> messages)
    {
        var timestamp = DateTime.Now.ToString("HH:mm:ss");
        var sb = new StringBuilder(messages.Count * 64);
        foreach (var message in messages)
        {
            sb.Append('[').Append(timestamp).Append("] ")
              .Append(message).Append('\n');
        }

        LogTextBox.AppendText(sb.ToString());
        LogTextBox.ScrollToEnd();
    }

    public override void OnNext()
    {
        if (_uninstallComplete)
        {
            _step.RaiseNext();
        }
    }

    private void SetDetailsVisibility(bool visible, bool animate = false)
    {
        LogTextBox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;

        // Update button text with chevron
        if (ToggleDetailsTextBlock != null)
        {
            var text = visible
                ? LocalizationManager.GetString("InstallStep_HideDetails")
                : LocalizationManager.GetString("InstallStep_ShowDetails");
            // The ▲ and ▼ characters are stripped from the localized text and the result is
            // trimmed; the chevron transform below shows the direction.
            ToggleDetailsTextBlock.Text = text?.Replace("▲", "").Replace("▼", "").Trim();
        }

        // Animate chevron rotation (0° = down/collapsed, 180° = up/expanded)
        if (ChevronRotateTransform != null)
        {
            // 0 degrees points the chevron down (collapsed) and 180 points it up (expanded).
            double targetAngle = visible ? 180.0 : 0.0;

            if (animate)
            {
                // Animates from the current angle to the target over 150 ms with ease-out.
                var animation = new DoubleAnimation(
                    targetAngle,
                    TimeSpan.FromMilliseconds(150))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
                };

                ChevronRotateTransform.BeginAnimation(RotateTransform.AngleProperty, animation);
            }
            else
            {
                // Stop any running animation and set angle directly
                ChevronRotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                // Passing null to BeginAnimation above removes any running animation; otherwise
                // the animated value would take precedence over the Angle set here.
                ChevronRotateTransform.Angle = targetAngle;
            }
        }
    }

    public override void OnFinish()
    {
        if (_uninstallComplete)
        {
            _step.RaiseNext();
        }
    }

    /// <summary>
    /// Cancels the shared token. During a run, the cancellation comes back through the attempt's
    /// catch block; when no run is active, Canceled is raised on the step directly.
    /// </summary>
    public override void OnCancel()
    {
        _cts.Cancel();
        if (!_isUninstalling)
        {
            _step.RaiseCanceled();
        }
    }

}
