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
    [Step("uninstall")]
    [ConsoleView("UninstallStepConsoleView")]
    [WindowsView("UninstallStepView")]
    public class UninstallStep : StepBase
    {
        public StepConfig? Config { get; set; }
        /// <summary>1-based position of this step in the pipeline, and the pipeline's length.</summary>
        public int CurrentStep { get; set; }
        public int TotalSteps { get; set; }

        /// <summary>
        /// A run without a page (the window installer's -silent): removes off the caller's thread,
        /// then raises Next, or Canceled when the removal fails.
        /// </summary>
        public override void Start(object? parameter)
        {
            BackgroundStart.Run(this, () => ExecuteAsync(Context, new Progress<InstallationProgress>(), CancellationToken.None), "Uninstall failed.");
        }

        /// <summary>Runs the removal, in an elevated copy of the uninstaller when the run needs one.</summary>
        public Task ExecuteAsync(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken)
        {
            if (ElevationWorker.ShouldElevate(context))
            {
                return ElevationWorker.RunStepElevatedAsync(CurrentStep - 1, context, progress, cancellationToken);
            }

            return context.GetService<IUninstallStep>()!.ExecuteAsync(context, progress, cancellationToken);
        }
    }
}
