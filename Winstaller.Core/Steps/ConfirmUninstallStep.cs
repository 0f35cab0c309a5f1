using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    [Step("confirmuninstall", "confirm")]
    [ConsoleView("ConfirmUninstallStepConsoleView")]
    [WindowsView("ConfirmStepView")]
    public class ConfirmUninstallStep : StepBase
    {
        public StepConfig? Config { get; set; }
        public string? Message { get { throw new NotImplementedException(); } }
    }
}
