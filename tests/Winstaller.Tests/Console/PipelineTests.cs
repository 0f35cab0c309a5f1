using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core;
using Winstaller.Core.Configuration;
using Winstaller.Core.Plugins;
using Winstaller.Core.Steps;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;
using Xunit;

namespace Winstaller.Tests.Console
{
    public class PipelineTests
    {
        [Theory]
        [InlineData("N N N", "0 1 2", true)]
        [InlineData("B N B N N N", "0 0 1 0 1 2", true)]
        [InlineData("N C", "0 1", false)]
        public async Task Orchestrator_FollowsTheEventsOfEachStep(string moves, string expectedVisits, bool expected)
        {
            var steps = new List<IStep> { new PlainStep(), new PlainStep(), new PlainStep() };
            var view = new ScriptedView(steps, moves.Split(' '));
            var context = new InstallerContext { ServiceResolver = t => t == typeof(IView) ? view : null };

            bool result = await new InstallerOrchestrator(new InstallerConfig(), null!, null!, null!, new NullLogger()).InstallAsync(steps, context);

            Assert.Equal(expected, result);
            Assert.Equal(expectedVisits, string.Join(" ", view.Visits));
        }

        [Theory]
        [InlineData("LICENSE", typeof(LicenseStep))]
        [InlineData("Confirm", typeof(ConfirmUninstallStep))]
        [InlineData("install", typeof(InstallStep))]
        [InlineData("Custom", typeof(PluginStep))]
        [InlineData("myscript", typeof(ScriptStep))]
        [InlineData("nosuchstep", null)]
        public void Loader_ResolvesNames_BuiltInFirst_ThenPluginSteps_ThenScripts(string name, Type? expected)
        {
            var config = new InstallerConfig { Steps = { new StepConfig { Name = "installtype" }, new StepConfig { Name = name } } };
            var context = new InstallerContext();

            var steps = Loader().BuildPipeline(config, context, false);

            if (expected == null)
            {
                Assert.Null(steps);
                return;
            }

            Assert.IsType(expected, steps![1]);
            Assert.Same(context, steps[1].Context);
            if (steps[1] is InstallStep install)
            {
                Assert.Equal(1, install.StepIndex);
                Assert.Same(config.Steps[1], install.Config);
            }
        }

        [Fact]
        public void Loader_UninstallWithoutSteps_UsesConfirmUninstallSuccess()
        {
            var steps = Loader().BuildPipeline(new InstallerConfig(), new InstallerContext(), true)!;

            Assert.Equal(new[] { typeof(ConfirmUninstallStep), typeof(UninstallStep), typeof(SuccessStep) }, steps.Select(s => s.GetType()));
            var uninstall = (UninstallStep)steps[1];
            Assert.Equal(2, uninstall.CurrentStep);
            Assert.Equal(3, uninstall.TotalSteps);
        }

        /// <summary>The test assembly is the plugin: it holds PluginStep ("install", "custom") and MyScript.</summary>
        private static StepLoader Loader()
        {
            var logger = new NullLogger();
            return new StepLoader(logger, new PluginFinder(new List<string> { typeof(PipelineTests).Assembly.Location }, logger));
        }

        private class PlainStep : StepBase
        {
        }

        /// <summary>Raises the next scripted move as soon as a step is shown.</summary>
        private class ScriptedView : IView
        {
            private readonly List<IStep> _steps;
            private readonly Queue<string> _moves;

            public ScriptedView(List<IStep> steps, IEnumerable<string> moves)
            {
                _steps = steps;
                _moves = new Queue<string>(moves);
            }

            public List<int> Visits { get; } = new List<int>();

            public void DisplayStep(IStep step)
            {
                Visits.Add(_steps.IndexOf(step));
                var s = (StepBase)step;
                switch (_moves.Dequeue())
                {
                    case "N": s.RaiseNext(); break;
                    case "B": s.RaiseBack(); break;
                    default: s.RaiseCanceled(); break;
                }
            }
        }
    }

    [Step("install", "custom")]
    public class PluginStep : StepBase
    {
    }

    [Step("myscript")]
    public class MyScript : IScript
    {
        public Task RunAsync(IInstallerContext context, CancellationToken cancellationToken) => Task.CompletedTask;
    }

    public class NullLogger : ILogger
    {
        public void Debug(string message) { }
        public void Info(string message) { }
        public void Warning(string message) { }
        public void Error(string message) { }
        public void LogException(Exception ex, string message) { }
    }
}
