using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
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
        public Task ExecuteAsync(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken) { throw new NotImplementedException(); }
    }
}
