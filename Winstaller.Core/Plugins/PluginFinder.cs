using System;
using System.Collections.Generic;
using System.Reflection;
using Winstaller.Sdk;

namespace Winstaller.Core.Plugins
{
    /// <summary>
    /// Loads the plugin DLLs of a run and lists the steps and scripts they hold, in path order.
    /// </summary>
    public class PluginFinder
    {
        public PluginFinder(List<string> dllPaths, ILogger logger)
        {
            InterfaceFinder.EnsureAssemblyResolver();

            var stepTypes = new List<Type>();
            var scriptTypes = new List<Type>();
            foreach (var path in dllPaths)
            {
                try
                {
                    var assembly = Assembly.LoadFrom(path);
                    var steps = InterfaceFinder.FindImplementations<IStep>(assembly);
                    var scripts = InterfaceFinder.FindImplementations<IScript>(assembly);
                    stepTypes.AddRange(steps);
                    scriptTypes.AddRange(scripts);
                    logger.Debug($"Plugin '{path}' loaded ({steps.Count} step(s), {scripts.Count} script(s)).");
                }
                catch (Exception ex)
                {
                    logger.Error($"Failed to load plugin '{path}': {ex.Message}");
                }
            }

            StepTypes = stepTypes;
            ScriptTypes = scriptTypes;
        }

        /// <summary>Concrete IStep types of the loaded plugins.</summary>
        public IReadOnlyList<Type> StepTypes { get; }
        /// <summary>Concrete IScript types of the loaded plugins.</summary>
        public IReadOnlyList<Type> ScriptTypes { get; }
    }
}
