using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Winstaller.Sdk
{
    /// <summary>
    /// What every step sees of the running installer: the product, the chosen folder, shared
    /// data between steps and the run's services.
    /// </summary>
    public interface IInstallerContext
    {
        string AppName { get; }
        string AppVersion { get; }
        string Publisher { get; }
        string ProductCode { get; }
        string InstallationPath { get; set; }
        bool IsSilent { get; }
        bool IsUninstall { get; }
        bool IsUpdate { get; }
        IDictionary<string, string> Data { get; }

        /// <summary>
        /// The run's service registered for <typeparamref name="T"/>, or null.
        /// </summary>
        T? GetService<T>() where T : class;
    }

    /// <summary>
    /// One page of the installer pipeline. The view that shows it ends it by raising Next, Back or
    /// Canceled; a step without a view does its work in Start and raises the event itself.
    /// </summary>
    public interface IStep
    {
        IInstallerContext Context { get; set; }

        event EventHandler? Next;
        event EventHandler? Back;
        event EventHandler? Canceled;

        void Start(object? parameter);
    }

    /// <summary>
    /// Work without a page, run at the place in the pipeline where the configuration names it.
    /// </summary>
    public interface IScript
    {
        Task RunAsync(IInstallerContext context, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Names under which a configuration refers to a step or script, matched without regard to
    /// case. A type without it is known by its class name less "Step", in lower case.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class StepAttribute : Attribute
    {
        public StepAttribute(params string[] names)
        {
            Names = names ?? new string[0];
        }

        public string[] Names { get; }
    }

    /// <summary>
    /// Shows a step on the screen of the running installer.
    /// </summary>
    public interface IView
    {
        void DisplayStep(IStep step);
    }

    /// <summary>
    /// One progress report of a long step: the percentage, a status line and an optional log line.
    /// </summary>
    public class InstallationProgress
    {
        public InstallationProgress()
        {
        }

        public InstallationProgress(int percentage, string? status, string? logMessage = null)
        {
            Percentage = percentage;
            Status = status;
            LogMessage = logMessage;
        }

        public int Percentage { get; set; }
        public string? Status { get; set; }
        public string? LogMessage { get; set; }
    }
}
