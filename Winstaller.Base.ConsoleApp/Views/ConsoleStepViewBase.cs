using System;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Services;
using Winstaller.Sdk;
using Winstaller.Sdk.Services;
using Winstaller.Sdk.Steps;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>
    /// Shared frame of the console step views: the typed step and, should the view itself fail,
    /// an error line and the step's Canceled event, so the pipeline never waits forever.
    /// </summary>
    public abstract class ConsoleStepViewBase<TStep> : IConsoleStepView where TStep : StepBase
    {
        public async Task ExecuteAsync(IStep step, IConsoleContext context)
        {
            var typed = (TStep)step;
            try
            {
                await RunAsync(typed, context);
            }
            catch (Exception ex) when (!(ex is ThreadAbortException))
            {
                // A thread abort is the process ending after the step has already raised its event.
                context.WriteError(ex.Message);
                typed.RaiseCanceled();
            }
        }

        protected abstract Task RunAsync(TStep step, IConsoleContext context);

        /// <summary>
        /// Runs long work under a progress bar. A failure other than cancellation offers a retry;
        /// declined, the error is printed and the step canceled. Success prints the success text and
        /// moves on.
        /// </summary>
        protected static async Task RunWorkAsync(TStep step, IConsoleContext context, Func<IProgress<InstallationProgress>, CancellationToken, Task> work,
            string titleKey, string successKey, string errorKey, string errorFallback)
        {
            bool silent = step.Context.IsSilent;
            if (!silent)
            {
                context.WriteLine();
                context.WriteLine(LocalizationManager.GetString(titleKey), ConsoleColor.Cyan);
            }

            while (true)
            {
                var renderer = new ConsoleProgressRenderer(silent);
                try
                {
                    await work(renderer, CancellationToken.None);
                    renderer.Finish();
                    if (!silent)
                    {
                        context.WriteSuccess(LocalizationManager.GetString(successKey));
                    }

                    step.RaiseNext();
                    return;
                }
                catch (Exception ex)
                {
                    if (!silent)
                    {
                        context.WriteLine();
                    }

                    string message = StepErrorFormatter.Format(ex, errorKey, errorFallback);
                    if (ex is OperationCanceledException)
                    {
                        context.WriteError(message);
                        step.RaiseCanceled();
                        return;
                    }

                    var dialog = step.Context.GetService<IDialogService>();
                    if (dialog != null && dialog.ShowRetry(message, LocalizationManager.GetString(titleKey)))
                    {
                        context.WriteMuted(LocalizationManager.GetString("InstallStep_LogRetry"));
                        continue;
                    }

                    context.WriteError(message);
                    step.RaiseCanceled();
                    return;
                }
            }
        }
    }
}
