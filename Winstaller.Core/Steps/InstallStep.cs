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
