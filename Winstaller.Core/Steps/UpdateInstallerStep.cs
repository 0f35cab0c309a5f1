using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    [Step("updateinstaller")]
    [WindowsView("UpdateInstallerStepView")]
    public class UpdateInstallerStep : StepBase
    {
        public Task InstallAsync(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken) { throw new NotImplementedException(); }
    }
}
