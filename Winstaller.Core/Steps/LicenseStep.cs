using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    [Step("license")]
    [ConsoleView("LicenseStepConsoleView")]
    [WindowsView("LicenseStepView")]
    public class LicenseStep : StepBase
    {
        public StepConfig? Config { get; set; }
        public Stream? GetLicenseStream() { throw new NotImplementedException(); }
        public bool IsRtfFormat() { throw new NotImplementedException(); }
    }
}
