using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    [Step("install")]
    [ConsoleView("InstallStepConsoleView")]
    [WindowsView("InstallStepView")]
    public class InstallStep : StepBase
    {
        public StepConfig? Config { get; set; }
        /// <summary>0-based position in the pipeline.</summary>
        public int StepIndex { get; set; }

        /// <summary>
        /// A run without a page (the window installer's -silent): installs off the caller's thread,
        /// then raises Next, or Canceled when the install fails.
        /// </summary>
        public override void Start(object? parameter)
        {
            BackgroundStart.Run(this, () => InstallAsync(new Progress<InstallationProgress>(), CancellationToken.None), "Install failed.");
        }

        /// <summary>Runs the install work, in an elevated copy of the installer when the run needs one.</summary>
        public Task InstallAsync(IProgress<InstallationProgress> progress, CancellationToken cancellationToken)
        {
            if (ElevationWorker.ShouldElevate(Context))
            {
                return ElevationWorker.RunStepElevatedAsync(StepIndex, Context, progress, cancellationToken);
            }

            return Context.GetService<IInstallStep>()!.ExecuteAsync(Context, progress, cancellationToken);
        }
    }
}
