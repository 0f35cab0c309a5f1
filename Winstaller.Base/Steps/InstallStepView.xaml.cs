/*
 * Code-behind for an installer step page that runs the step's install work in the background,
 * streams progress and log lines into the page, and controls the Back, Next, Cancel and Finish
 * buttons. The Loaded handler sets up texts and the details panel, then starts a loop on a worker
 * task. Each pass calls _step.InstallAsync through a ThrottledUiProgress that feeds
 * UpdateProgressBatch. Success runs OnComplete on the dispatcher; a failure either asks the user
 * to retry and loops again, or goes to OnError. The shared fields _installationComplete,
 * _isCopying and _cts link that loop to the OnNext and OnCancel button handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Winstaller.Base.Services;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;
using Winstaller.Sdk;
using Winstaller.Sdk.Services;

namespace Winstaller.Base.Steps
{
    /// <summary>
    /// Install step view - shows installation progress
    /// </summary>
    public partial class InstallStepView : StepViewBase
    {
        private readonly InstallStep _step;
        /// <summary>
        /// Set only in OnComplete; OnNext ignores clicks until it is true.
        /// </summary>
        private bool _installationComplete;
        /// <summary>
        /// Set before the worker starts and cleared in OnError; while true, OnCancel only signals
        /// the token and leaves raising the step's cancel to OnError.
        /// </summary>
        private bool _isCopying;
        /// <summary>
        /// The same token is passed to every install attempt, retries included, so once it is
        /// canceled later attempts also see it canceled.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public InstallStepView(InstallStep step)
        {
            InitializeComponent();
            _step = step;
            Step = step;
        }

        private void InstallStepView_Loaded(object sender, RoutedEventArgs e)
        {
            DetailsLabel.Content = LocalizationManager.GetString("InstallStep_DetailsLabel");
            Title = LocalizationManager.GetString("InstallStep_InstallingTitle");
            Header = LocalizationManager.GetString("InstallStep_InstallingTitle");
            StatusTextBlock.Text = LocalizationManager.GetString("InstallStep_PreparingInstall");
            
            // Initial log
            AppendLog(LocalizationManager.GetString("InstallStep_InstallStarted"));

            HeaderTextBlock.Text = Header;
            
            // Determine initial visibility
            bool showLog = false;
            
            // Config exists check
            if (_step.Config != null)
            {
                // Four key spellings are tried in order and the first one found wins. A bool is
                // used directly, and anything else goes through bool.TryParse, so "True" shows the
                // log while "yes" fails to parse and keeps it hidden.
                if (_step.Config.Properties.TryGetValue("showdetails", out var showVal) || 
                    _step.Config.Properties.TryGetValue("showDetails", out showVal) ||
                    _step.Config.Properties.TryGetValue("showlogs", out showVal) ||
                    _step.Config.Properties.TryGetValue("showLogs", out showVal))
                {
                    if (showVal is bool b) showLog = b;
                    else if (bool.TryParse(showVal?.ToString(), out var parsed)) showLog = parsed;
                }
            }

            // Without animation, so the chevron snaps to its starting angle.
            SetDetailsVisibility(showLog);
            
            // Hook up click
            ToggleDetailsButton.Click += (s, ev) => 
            {
                // The log box's own visibility serves as the toggle state, so no separate flag is
                // kept.
                bool isVisible = LogTextBox.Visibility == Visibility.Visible;
                SetDetailsVisibility(!isVisible, animate: true);
            };

            IsBackVisible = false;
            IsCancelVisible = true;
            IsCancelEnabled = true;
            IsNextVisible = true;
            // Next stays disabled until OnComplete enables it.
            IsNextEnabled = false;
            IsFinishVisible = false;
            
            // Start installation
            _isCopying = true;
            IsPerformingCriticalWork = true;
            // Fire-and-forget worker; everything that touches controls is sent back through
            // Dispatcher.InvokeAsync.
            _ = Task.Run(async () => 
            {
                 bool keepInstalling = true;
                 while (keepInstalling)
                 {
                     // Cleared at the start of each pass so the loop repeats only when the user
                     // picks retry.
                     keepInstalling = false;
                     // A new progress batcher is made for each attempt, because a failed attempt
                     // cancels its own batcher.
                     var uiProgress = new ThrottledUiProgress(UpdateProgressBatch);
                     uiProgress.Start();
                     try
                     {
                         await _step.InstallAsync(uiProgress, _cts.Token);
                         // Flushing before OnComplete lets the last batched status land first, so
                         // it cannot overwrite the 100% success state.
                         await uiProgress.FlushAsync();
                         await Dispatcher.InvokeAsync(() => OnComplete());
                     }
                     catch (Exception ex)
                     {
                         // Pending batches are stopped before any dialog or error text is shown.
                         await uiProgress.CancelAsync();
                         // Cancellation skips the retry prompt and ends the worker.
                         if (ex is OperationCanceledException || ex is TaskCanceledException)
                         {
                             await Dispatcher.InvokeAsync(() => OnError(ex));
                             return;
                         }

                         // Written inside the dispatcher lambda; reading it after awaiting
                         // InvokeAsync sees the user's answer.
                         bool retry = false;
                         await Dispatcher.InvokeAsync(() => 
                         {
                             string msg = GetFriendlyErrorMessage(ex);
                             
                             string title = LocalizationManager.GetString("InstallStep_InstallingTitle");
                             
                              // Ask the user whether to retry
                              var dialogService = _step.Context.GetService<IDialogService>();
                              // An injected dialog service is used when present; otherwise a modal
                              // RetryDialog owned by the main window is shown, and only a true
                              // result counts as retry.
                              if (dialogService != null)
                              {
                                  retry = dialogService.ShowRetry(msg, title);
                              }
                              else
                              {
                                  var dialog = new RetryDialog(Application.Current.MainWindow, msg, title);
                                  retry = dialog.ShowDialog() == true;
                              }

                              if (retry)
                              {
                                  AppendLog(LocalizationManager.GetString("InstallStep_LogRetry"));
                              }
                         });

                         if (retry)
                         {
                             keepInstalling = true;
                         }
                         else
                         {
                             await Dispatcher.InvokeAsync(() => OnError(ex));
                         }
                     }
                 }
            });
        }
        
        /// <summary>
        /// Batch callback given to ThrottledUiProgress, carrying the latest progress (possibly
        /// null) and the log lines gathered since the last call. It sets controls directly, so it
        /// has to run on the UI thread.
        /// </summary>
        private void UpdateProgressBatch(InstallationProgress progress, IReadOnlyList<string> logs)
        {
            if (progress != null)
            {
                 StatusTextBlock.Text = progress.Status;
                 InstallProgressBar.Value = progress.Percentage;
                 // The percentage is shown as given, so 42 becomes "42%".
                 ProgressTextBlock.Text = $"{progress.Percentage}%";
            }
            if (logs != null && logs.Count > 0)
            {
                 AppendLogs(logs);
            }
        }
        
        /// <summary>
        /// Forces 100% whatever the last report was, enables Next and disables Cancel.
        /// </summary>
        private void OnComplete()
        {
            _installationComplete = true;
            IsPerformingCriticalWork = false;
            InstallProgressBar.Value = 100;
            ProgressTextBlock.Text = "100%";
            StatusTextBlock.Text = LocalizationManager.GetString("InstallStep_InstallSuccess");
            AppendLog(LocalizationManager.GetString("InstallStep_InstallCompletedLog"));
            IsNextEnabled = true;
            
            IsCancelEnabled = false;
        }
        
        private string GetFriendlyErrorMessage(Exception ex)
        {
            return Winstaller.Core.Services.StepErrorFormatter.Format(ex, "InstallStep_InstallError", "Installation error!");
        }
        
        /// <summary>
        /// A cancellation only raises the step's cancel, with no dialog. Any other error shows an
        /// error dialog and enables Cancel again so the user can leave, while Next stays disabled.
        /// </summary>
        private void OnError(Exception ex)
        {
            IsPerformingCriticalWork = false;
            _isCopying = false;
            string msg = GetFriendlyErrorMessage(ex);
            
            StatusTextBlock.Text = msg;
            // The log gets the raw exception message, while the status line shows the formatted
            // one.
            AppendLog(LocalizationManager.GetString("InstallStep_ErrorLog", ex.Message));
            if (ex is OperationCanceledException || ex is TaskCanceledException)
            {
                _step.RaiseCanceled();
                return;
            }
            var dialogService = _step.Context.GetService<IDialogService>();
            if (dialogService != null)
            {
               // "Error" is used as the title when the localized string is null.
               dialogService.Show(msg, LocalizationManager.GetString("App_Error") ?? "Error", DialogButton.OK, DialogIcon.Error);
            }
            else
            {
                AlertDialog.Show(Application.Current.MainWindow, msg, LocalizationManager.GetString("App_Error") ?? "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            IsCancelEnabled = true;
        }

        private void AppendLog(string message)
        {
            // Local time to the second.
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            LogTextBox.AppendText($"[{timestamp}] {message}\n");
            LogTextBox.ScrollToEnd();
        }

        private void AppendLogs(IReadOnlyList<string> messages)
        {
            var timestamp = DateTime.Now.ToString("HH:mm:ss");
            // Capacity is only a size hint of 64 characters per line, so 10 messages reserve 640.
            var builder = new System.Text.StringBuilder(messages.Count * 64);
            foreach (var message in messages)
            {
                // Every line in a batch shares one timestamp.
                builder.Append('[').Append(timestamp).Append("] ").Append(message).Append('\n');
            }

            // One AppendText and one scroll per batch rather than per line.
            LogTextBox.AppendText(builder.ToString());
            LogTextBox.ScrollToEnd();
        }

        public override void OnNext()
        {
            if (_installationComplete)
            {
                _step.RaiseNext();
            }
        }

        private void SetDetailsVisibility(bool visible, bool animate = false)
        {
            LogTextBox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (ToggleDetailsTextBlock != null)
            {
                var raw = visible ? LocalizationManager.GetString("InstallStep_HideDetails") : LocalizationManager.GetString("InstallStep_ShowDetails");
                // Arrow characters are stripped from the localized text because the chevron is
                // drawn separately and rotated.
                ToggleDetailsTextBlock.Text = raw?.Replace("▲", "").Replace("▼", "").Trim();
            }
            
            if (ChevronRotateTransform != null)
            {
                // 180 degrees flips the chevron while the log is open.
                double targetAngle = visible ? 180 : 0;
                if (animate)
                {
                    var anim = new System.Windows.Media.Animation.DoubleAnimation(targetAngle, TimeSpan.FromMilliseconds(150)) 
                    { 
                        EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } 
                    };
                    ChevronRotateTransform.BeginAnimation(RotateTransform.AngleProperty, anim);
                }
                else
                {
                    // The running animation is removed first; otherwise its held value would
                    // override the Angle set on the next line.
                    ChevronRotateTransform.BeginAnimation(RotateTransform.AngleProperty, null);
                    ChevronRotateTransform.Angle = targetAngle;
                }
            }
        }

        public override void OnCancel()
        {
            // The token is always signaled. If no install is running the step is canceled here;
            // otherwise the worker's canceled exception reaches OnError, which raises it.
            _cts.Cancel();
            if (!_isCopying)
            {
                _step.RaiseCanceled();
            }
        }
    }
}
