/*
 * Gives the license views their text by passing the step's configured properties to an
 * ILicenseStep service taken from the context. The step reads no file itself.
 */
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
    [Step("license")]
    [ConsoleView("LicenseStepConsoleView")]
    [WindowsView("LicenseStepView")]
    public class LicenseStep : StepBase
    {
        public StepConfig? Config { get; set; }
        public Stream? GetLicenseStream()
        {
            // Returns null when no ILicenseStep is registered; a null Config passes null
            // properties to the service.
            return Context.GetService<ILicenseStep>()?.GetLicenseStream(Context, Config?.Properties);
        }

        public bool IsRtfFormat()
        {
            // Without a registered service the text is treated as not RTF.
            return Context.GetService<ILicenseStep>()?.IsRtfFormat(Context, Config?.Properties) ?? false;
        }
    }
}
