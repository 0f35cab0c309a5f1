/*
 * Drives updater mode. On load it hides the navigation buttons, sets the titles, and starts the
 * step's update check on a background task, sending status text and the critical-work flag back to
 * the UI thread through the Dispatcher. MainWindow calls CancelUpdateAndLaunchApp when the user
 * closes the window, which cancels the shared token and asks the step to launch the app.
 */
using System;
using System.Windows;
using Winstaller.Core.Services;

namespace Winstaller.Base.Steps
{
    public partial class AutoUpdateInstallStepView : StepViewBase
    {
        private readonly Winstaller.Core.Steps.AutoUpdateInstallStep _step;
        /// <summary>
        /// One token source per view, shared by the background check and CancelUpdateAndLaunchApp.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cts;

        public AutoUpdateInstallStepView(Winstaller.Core.Steps.AutoUpdateInstallStep step)
        {
            InitializeComponent();
            _step = step;
            _cts = new System.Threading.CancellationTokenSource();
            Step = step;
            Loaded += AutoUpdateInstallStepView_Loaded;
        }

        public void CancelUpdateAndLaunchApp()
        {
            // The token is cancelled before the launch so that later status callbacks stop writing
            // to the UI.
            _cts.Cancel();
            _step.LaunchApp();
        }

        private void AutoUpdateInstallStepView_Loaded(object sender, RoutedEventArgs e)
        {
            IsBackVisible = false;
            IsNextVisible = false;
            // With Cancel hidden, MainWindow's closing handler skips the confirmation and takes
            // the updater branch.
            IsCancelVisible = false;

            string? customTitle = _step.Context?.GetService<Winstaller.Core.Configuration.InstallerConfig>()?.Updater?.Title;
            Title = string.IsNullOrEmpty(customTitle) ? (LocalizationManager.GetString("Updater_Title") ?? "Software Update") : customTitle;
            Header = Title;

            TitleTextBlock.Text = Title;
            StatusTextBlock.Text = LocalizationManager.GetString("Updater_Checking") ?? "Checking for updates...";

            System.Threading.Tasks.Task.Run(async () =>
            {
                // Percentages reported to this Progress are discarded.
                var progress = new Progress<int>(pct =>
                {
                });

                await _step.RunUpdateCheckAsync(
                    progress,
                    (statusMsg) =>
                    {
                        // Cancellation is checked both before queuing and again when the
                        // Dispatcher runs the update, because a cancel can happen in between.
                        if (_cts.IsCancellationRequested) return;
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (_cts.IsCancellationRequested) return;
                            StatusTextBlock.Text = statusMsg;
                        }));
                    },
                    _cts.Token,
                    (isCritical) =>
                    {
                        // This ignores cancellation. While it is true, MainWindow refuses to close
                        // the window.
                        Dispatcher.BeginInvoke(new Action(() => IsPerformingCriticalWork = isCritical));
                    }
                );
            });
        }
    }
}
