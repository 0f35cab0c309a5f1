using System.Threading;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    /// <summary>Runs an IScript at its place in the pipeline, then moves on.</summary>
    public class ScriptStep : StepBase
    {
        public ScriptStep(IScript script, StepConfig? config)
        {
            Script = script;
            Config = config;
        }

        public IScript Script { get; }
        public StepConfig? Config { get; }

        /// <summary>
        /// Runs the script off the caller's thread; raises Next when it ends, Canceled when it fails.
        /// </summary>
        public override void Start(object? parameter)
        {
            BackgroundStart.Run(this, () => Script.RunAsync(Context, CancellationToken.None), $"Script '{Config?.Name ?? Script.GetType().Name}' failed.");
        }
    }
}
