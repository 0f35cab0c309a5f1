using System.Threading.Tasks;
using Winstaller.Core.Steps;
using Winstaller.Sdk;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>Runs the install under a progress bar, offering a retry when it fails.</summary>
    public class InstallStepConsoleView : ConsoleStepViewBase<InstallStep>
    {
        protected override Task RunAsync(InstallStep step, IConsoleContext context)
        {
            return RunWorkAsync(step, context, step.InstallAsync,
                "InstallStep_InstallingTitle", "InstallStep_InstallSuccess", "InstallStep_InstallError", "Installation error!");
        }
    }
}
