using System;
using System.Threading.Tasks;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    /// <summary>
    /// The Start of a step that works without a page: the work runs off the caller's thread, then
    /// the step raises Next, or Canceled when the work fails (the failure logged).
    /// </summary>
    internal static class BackgroundStart
    {
        public static void Run(StepBase step, Func<Task> work, string failureMessage)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await work().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    step.Context.GetService<ILogger>()?.LogException(ex, failureMessage);
                    step.RaiseCanceled();
                    return;
                }

                step.RaiseNext();
            });
        }
    }
}
