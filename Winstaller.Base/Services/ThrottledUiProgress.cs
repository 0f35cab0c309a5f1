using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Winstaller.Sdk;

namespace Winstaller.Base.Services
{
    /// <summary>
    /// Progress sink for long steps. Reports may come from any thread; a timer on the UI thread
    /// hands the latest progress (null when none arrived since the last batch) and the queued log
    /// lines to the callback once per interval.
    /// </summary>
    public class ThrottledUiProgress : IProgress<InstallationProgress>
    {
        private readonly object _lock = new object();
        private readonly Action<InstallationProgress?, IReadOnlyList<string>> _onBatch;
        private readonly Dispatcher _dispatcher;
        private readonly DispatcherTimer _timer;
        private InstallationProgress? _latest;
        private List<string> _pendingLogs = new List<string>();

        /// <summary>
        /// Delivers on the application's UI thread every 100 ms once Start is called.
        /// </summary>
        public ThrottledUiProgress(Action<InstallationProgress?, IReadOnlyList<string>> onBatch)
            : this(Application.Current.Dispatcher, onBatch, 100)
        {
        }

        /// <summary>
        /// Delivers on the owner's thread every <paramref name="intervalMs"/> and starts at once.
        /// </summary>
        public ThrottledUiProgress(DispatcherObject owner, Action<InstallationProgress?, IReadOnlyList<string>> onBatch, int intervalMs = 100)
            : this(owner.Dispatcher, onBatch, intervalMs)
        {
            Start();
        }

        private ThrottledUiProgress(Dispatcher dispatcher, Action<InstallationProgress?, IReadOnlyList<string>> onBatch, int intervalMs)
        {
            _dispatcher = dispatcher;
            _onBatch = onBatch;
            _timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(intervalMs)
            };
            _timer.Tick += (s, e) => Deliver();
        }

        public void Report(InstallationProgress value)
        {
            lock (_lock)
            {
                _latest = value;
                if (!string.IsNullOrEmpty(value?.LogMessage))
                {
                    _pendingLogs.Add(value!.LogMessage!);
                }
            }
        }

        public void Start()
        {
            _dispatcher.BeginInvoke(new Action(_timer.Start));
        }

        /// <summary>
        /// Stops the timer and delivers what is still pending.
        /// </summary>
        public Task FlushAsync()
        {
            return _dispatcher.InvokeAsync(() =>
            {
                _timer.Stop();
                Deliver();
            }).Task;
        }

        /// <summary>
        /// Stops the timer and drops what is still pending.
        /// </summary>
        public Task CancelAsync()
        {
            return _dispatcher.InvokeAsync(() =>
            {
                _timer.Stop();
                lock (_lock)
                {
                    _latest = null;
                    _pendingLogs = new List<string>();
                }
            }).Task;
        }

        private void Deliver()
        {
            InstallationProgress? progress;
            List<string> logs;
            lock (_lock)
            {
                progress = _latest;
                logs = _pendingLogs;
                _latest = null;
                _pendingLogs = new List<string>();
            }

            if (progress != null || logs.Count > 0)
            {
                _onBatch(progress, logs);
            }
        }
    }
}
