/*
 * Declares a confirmation step that carries only its configuration. The attributes give it two
 * step names and tie it to a console view and a window view.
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
    [Step("confirmuninstall", "confirm")]
    [ConsoleView("ConfirmUninstallStepConsoleView")]
    [WindowsView("ConfirmStepView")]
    public class ConfirmUninstallStep : StepBase
    {
        /// <summary>
        /// Config is the only source for Message. A non-string "message" value comes back through
        /// ToString, so 5 gives "5".
        /// </summary>
        public StepConfig? Config { get; set; }
        /// <summary>The "message" property of the step, or null for the default text.</summary>
        public string? Message => Config != null && Config.Properties.TryGetValue("message", out var value) ? value?.ToString() : null;
    }
}
