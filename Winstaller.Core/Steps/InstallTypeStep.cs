/*
 * Registers the install-type step under "installtype" with a console view and a WPF view; its only
 * state is the step configuration held in Config.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    [Step("installtype")]
    [ConsoleView("InstallTypeStepConsoleView")]
    [WindowsView("InstallTypeStepView")]
    public class InstallTypeStep : StepBase
    {
        public StepConfig? Config { get; set; }
    }
}
