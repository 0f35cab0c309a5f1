using System;
using System.Collections.Generic;
using Winstaller.Sdk;

namespace Winstaller.Core.Plugins
{
    public class PluginFinder
    {
        public PluginFinder(List<string> dllPaths, ILogger logger) { throw new NotImplementedException(); }
        /// <summary>Concrete IStep types of the loaded plugins.</summary>
        public IReadOnlyList<Type> StepTypes { get; } = new List<Type>();
        /// <summary>Concrete IScript types of the loaded plugins.</summary>
        public IReadOnlyList<Type> ScriptTypes { get; } = new List<Type>();
    }
}
