using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    [Step("success")]
    [ConsoleView("SuccessStepConsoleView")]
    [WindowsView("SuccessStepView")]
    public class SuccessStep : StepBase
    {
        public StepConfig? Config { get; set; }
        /// <summary>A localization key or literal text shown in place of the default message.</summary>
        public string? Content { get { throw new NotImplementedException(); } }
        /// <summary>The resolved program the finish page offers to start, or null.</summary>
        public string? LaunchPath { get { throw new NotImplementedException(); } }
        public void LaunchApplication() { throw new NotImplementedException(); }
    }
}
