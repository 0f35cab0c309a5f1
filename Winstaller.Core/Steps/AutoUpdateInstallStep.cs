using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    [Step("autoupdateinstall", "auto-update-install")]
    [WindowsView("AutoUpdateInstallStepView")]
    public class AutoUpdateInstallStep : StepBase
    {
        public void LaunchApp() { throw new NotImplementedException(); }
        public Task RunUpdateCheckAsync(IProgress<int> progress, Action<string> onStatus, CancellationToken cancellationToken, Action<bool> onCriticalWork) { throw new NotImplementedException(); }
    }
}
