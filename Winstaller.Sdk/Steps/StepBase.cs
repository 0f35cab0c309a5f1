using System;

namespace Winstaller.Sdk.Steps
{
    /// <summary>
    /// What a step builds on: its context and the three ways a page ends. Start, called when the
    /// step has no view, moves on at once.
    /// </summary>
    public abstract class StepBase : IStep
    {
        public IInstallerContext Context { get; set; } = null!;

        public event EventHandler? Next;
        public event EventHandler? Back;
        public event EventHandler? Canceled;

        public virtual void Start(object? parameter)
        {
            RaiseNext();
        }

        public void RaiseNext() => Next?.Invoke(this, EventArgs.Empty);
        public void RaiseBack() => Back?.Invoke(this, EventArgs.Empty);
        public void RaiseCanceled() => Canceled?.Invoke(this, EventArgs.Empty);
    }
}
