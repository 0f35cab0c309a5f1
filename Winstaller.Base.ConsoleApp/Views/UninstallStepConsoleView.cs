using System.Threading.Tasks;
using Winstaller.Core.Steps;
using Winstaller.Sdk;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>Runs the removal under a progress bar, offering a retry when it fails.</summary>
    public class UninstallStepConsoleView : ConsoleStepViewBase<UninstallStep>
    {
        protected override Task RunAsync(UninstallStep step, IConsoleContext context)
        {
            return RunWorkAsync(step, context, (progress, token) => step.ExecuteAsync(step.Context, progress, token),
                "InstallStep_UninstallingTitle", "Message_UninstallSuccess", "InstallStep_UninstallError", "Uninstallation error!");
        }
    }
}
