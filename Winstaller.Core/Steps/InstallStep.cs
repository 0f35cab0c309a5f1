using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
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
        public Task InstallAsync(IProgress<InstallationProgress> progress, CancellationToken cancellationToken) { throw new NotImplementedException(); }
    }
}
