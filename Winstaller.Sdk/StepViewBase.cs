/*
 * Defines what passes between the main window and a step's WPF page. IStepView exposes the
 * visibility and enabled state of Back, Next, Cancel and Finish, plus the handlers those buttons
 * call. IStepVisibility lets a step leave itself out of the sidebar for a run. StepViewBase
 * implements IStepView as a UserControl whose settable properties all raise PropertyChanged
 * through one helper, so pages only assign values and bindings refresh.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;

namespace Winstaller.Sdk
{
    /// <summary>
    /// What the main window reads of the page it shows: the navigation buttons' state and the
    /// four actions behind them.
    /// </summary>
    public interface IStepView
    {
        bool IsBackVisible { get; }
        bool IsBackEnabled { get; }
        bool IsNextVisible { get; }
        bool IsNextEnabled { get; }
        bool IsCancelVisible { get; }
        bool IsCancelEnabled { get; }
        bool IsFinishVisible { get; }
        bool IsFinishEnabled { get; }
        bool IsPerformingCriticalWork { get; }

        void OnNext();
        void OnBack();
        void OnCancel();
        void OnFinish();
    }

    /// <summary>
    /// A step that may be left out of the sidebar for a given run.
    /// </summary>
    public interface IStepVisibility
    {
        /// <summary>
        /// Takes the run's context, so the answer can differ from one run to another.
        /// </summary>
        bool ShouldShow(IInstallerContext context);
    }

    /// <summary>
    /// WPF page of a step. Every state the main window binds to raises PropertyChanged.
    /// </summary>
    public class StepViewBase : UserControl, IStepView, INotifyPropertyChanged
    {
        private string _title = string.Empty;
        private string _header = string.Empty;
        /// <summary>
        /// All button flags start false, so a page shows no navigation buttons until its
        /// constructor turns them on.
        /// </summary>
        private bool _isBackVisible;
        private bool _isBackEnabled;
        private bool _isNextVisible;
        private bool _isNextEnabled;
        private bool _isCancelVisible;
        private bool _isCancelEnabled;
        private bool _isFinishVisible;
        private bool _isFinishEnabled;
        private bool _isPerformingCriticalWork;

        public StepViewBase()
        {
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Only derived pages can set this, and they assign the step they present.
        /// </summary>
        public IStep? Step { get; protected set; }

        /// <summary>
        /// Title and Header are not part of IStepView, yet they notify like the button state.
        /// </summary>
        public string Title { get => _title; set => Set(ref _title, value); }
        public string Header { get => _header; set => Set(ref _header, value); }
        public bool IsBackVisible { get => _isBackVisible; set => Set(ref _isBackVisible, value); }
        public bool IsBackEnabled { get => _isBackEnabled; set => Set(ref _isBackEnabled, value); }
        public bool IsNextVisible { get => _isNextVisible; set => Set(ref _isNextVisible, value); }
        public bool IsNextEnabled { get => _isNextEnabled; set => Set(ref _isNextEnabled, value); }
        public bool IsCancelVisible { get => _isCancelVisible; set => Set(ref _isCancelVisible, value); }
        public bool IsCancelEnabled { get => _isCancelEnabled; set => Set(ref _isCancelEnabled, value); }
        public bool IsFinishVisible { get => _isFinishVisible; set => Set(ref _isFinishVisible, value); }
        public bool IsFinishEnabled { get => _isFinishEnabled; set => Set(ref _isFinishEnabled, value); }
        public bool IsPerformingCriticalWork { get => _isPerformingCriticalWork; set => Set(ref _isPerformingCriticalWork, value); }

        /// <summary>
        /// The four handlers do nothing by default. A page overrides the ones whose buttons it
        /// shows, for example to raise the step's navigation events.
        /// </summary>
        public virtual void OnNext()
        {
        }

        public virtual void OnBack()
        {
        }

        public virtual void OnCancel()
        {
        }

        public virtual void OnFinish()
        {
        }

        protected void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // An equal value returns early, so a no-op assignment raises no PropertyChanged; the
            // comparison goes through object.Equals, which boxes value types.
            if (Equals(field, value)) return;
            field = value;
            // CallerMemberName supplies the name, so a call from a setter reports that property
            // without a string literal.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
