/*
 * Drives a list of steps one at a time. RunAsync keeps the current index; ShowStepAsync shows a
 * step and waits for its first Next, Back or Canceled event; and the returned move advances,
 * rewinds or ends the run. The view is looked up from the context for every step, so a run without
 * an IView simply starts each step itself.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core
{
    /// <summary>
    /// Walks the pipeline: each step is shown through the run's IView and the first of its Next,
    /// Back or Canceled events decides where to go.
    /// </summary>
    public class InstallerOrchestrator
    {
        private readonly ILogger _logger;

        public InstallerOrchestrator(InstallerConfig config, IFileSystem fileSystem, IRegistry registry, IShortcutManager shortcutManager, ILogger logger)
        {
            _logger = logger;
        }

        public Task<bool> InstallAsync(List<IStep> steps, InstallerContext context)
        {
            return RunAsync(steps, context, "Install");
        }

        public Task<bool> UninstallAsync(List<IStep> steps, InstallerContext context)
        {
            return RunAsync(steps, context, "Uninstall");
        }

        /// <summary>True once the last step moves on, false when a step is canceled.</summary>
        private async Task<bool> RunAsync(List<IStep> steps, InstallerContext context, string mode)
        {
            _logger.Info($"{mode} pipeline started with {steps.Count} step(s).");
            int index = 0;
            while (index < steps.Count)
            {
                var step = steps[index];
                _logger.Debug($"{mode}: showing step {index + 1}/{steps.Count} ({step.GetType().Name}).");

                var move = await ShowStepAsync(step, context);
                if (move == StepMove.Canceled)
                {
                    _logger.Info($"{mode}: step {index + 1} ({step.GetType().Name}) canceled.");
                    return false;
                }

                if (move == StepMove.Back)
                {
                    // Back on the first step keeps the index at 0, so that step is shown again
                    // rather than the run leaving the list.
                    index = Math.Max(0, index - 1);
                    _logger.Debug($"{mode}: back to step {index + 1}.");
                }
                else
                {
                    index++;
                }
            }

            _logger.Info($"{mode} pipeline completed.");
            // Reached only after the last step moves on with Next.
            return true;
        }

        private enum StepMove
        {
            Next,
            Back,
            Canceled
        }

        /// <summary>
        /// Subscribes before showing, since a step without a view raises Next inside Start.
        /// </summary>
        private static async Task<StepMove> ShowStepAsync(IStep step, InstallerContext context)
        {
            // Continuations run asynchronously so the loop does not resume inside the step's event
            // raise. Otherwise the next step would be shown, and handlers unsubscribed, from
            // within the previous step's call stack.
            var tcs = new TaskCompletionSource<StepMove>(TaskCreationOptions.RunContinuationsAsynchronously);
            // TrySetResult lets only the first event decide; any later Next, Back or Canceled from
            // the same showing is ignored.
            EventHandler onNext = (s, e) => tcs.TrySetResult(StepMove.Next);
            EventHandler onBack = (s, e) => tcs.TrySetResult(StepMove.Back);
            EventHandler onCanceled = (s, e) => tcs.TrySetResult(StepMove.Canceled);
            step.Next += onNext;
            step.Back += onBack;
            step.Canceled += onCanceled;
            try
            {
                var view = context.GetService<IView>();
                if (view != null)
                {
                    view.DisplayStep(step);
                }
                else
                {
                    step.Start(null);
                }

                return await tcs.Task.ConfigureAwait(false);
            }
            finally
            {
                // Removing the handlers stops a step that is shown again after Back from firing
                // into an already finished source or collecting duplicate handlers.
                step.Next -= onNext;
                step.Back -= onBack;
                step.Canceled -= onCanceled;
            }
        }
    }
}
