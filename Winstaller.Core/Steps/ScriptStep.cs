using System;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    /// <summary>Runs an IScript at its place in the pipeline, then moves on.</summary>
    public class ScriptStep : StepBase
    {
        public ScriptStep(IScript script, StepConfig? config) { throw new NotImplementedException(); }
        public IScript Script { get; } = null!;
        public StepConfig? Config { get; }
        public override void Start(object? parameter) { throw new NotImplementedException(); }
    }
}
