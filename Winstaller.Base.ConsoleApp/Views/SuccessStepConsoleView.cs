/*
 * Shows the final screen of a console run and then hands control to the next step. A silent run
 * prints nothing and asks nothing. Otherwise it prints a header and the success text, and it may
 * ask whether to start the installed program.
 */
using System;
using System.Threading.Tasks;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;
using Winstaller.Sdk;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>
    /// Prints the success text (the step's content, else the default) and, after an install with
    /// a launch path, offers to start the program.
    /// </summary>
    public class SuccessStepConsoleView : ConsoleStepViewBase<SuccessStep>
    {
        protected override Task RunAsync(SuccessStep step, IConsoleContext context)
        {
            var ctx = step.Context;
            if (!ctx.IsSilent)
            {
                bool uninstall = ctx.IsUninstall;
                context.WriteLine();
                context.WriteLine(LocalizationManager.GetString(uninstall ? "SuccessStep_UninstallHeader" : "SuccessStep_Header"), ConsoleColor.Cyan);
                // step.Content is first looked up as a localization key, and if the lookup gives
                // null the content itself is printed as literal text.
                context.WriteSuccess(!string.IsNullOrEmpty(step.Content)
                    ? LocalizationManager.GetString(step.Content!) ?? step.Content!
                    : LocalizationManager.GetString(uninstall ? "SuccessStep_UninstallDescriptionDefault" : "SuccessStep_DescriptionDefault", ctx.AppName));

                if (!uninstall && !string.IsNullOrEmpty(step.LaunchPath) &&
                    context.PromptYesNo(LocalizationManager.GetString("SuccessStep_LaunchApp", ctx.AppName), true))
                {
                    step.LaunchApplication();
                }
            }

            // This is reached in every mode, silent or not, so the pipeline always moves on.
            step.RaiseNext();
            return Task.CompletedTask;
        }
    }
}
