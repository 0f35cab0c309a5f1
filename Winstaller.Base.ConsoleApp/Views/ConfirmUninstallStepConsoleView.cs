/*
 * Console confirmation before uninstalling. Outside silent mode it prints a title and a message
 * (the step's own message or a default naming the app) and asks yes/no, defaulting to Yes. A Yes
 * or a silent run raises Next, and a No raises Canceled.
 */
using System;
using System.Threading.Tasks;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;
using Winstaller.Sdk;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>Asks whether to uninstall; a silent run confirms.</summary>
    public class ConfirmUninstallStepConsoleView : ConsoleStepViewBase<ConfirmUninstallStep>
    {
        protected override Task RunAsync(ConfirmUninstallStep step, IConsoleContext context)
        {
            var ctx = step.Context;
            bool confirmed = true;
            if (!ctx.IsSilent)
            {
                context.WriteLine();
                string title = LocalizationManager.GetString("ConfirmStep_Title", ctx.AppName);
                context.WriteLine(title, ConsoleColor.Cyan);
                context.WriteLine(step.Message ?? LocalizationManager.GetString("ConfirmStep_MessageDefault", ctx.AppName));
                confirmed = context.PromptYesNo(title, true);
            }

            if (confirmed)
            {
                step.RaiseNext();
            }
            else
            {
                step.RaiseCanceled();
            }

            // The work is synchronous, so an already completed task is returned.
            return Task.CompletedTask;
        }
    }
}
