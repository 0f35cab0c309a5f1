/*
 * Builds the ordered list of steps a run executes. BuildPipeline first checks for an update
 * install or the auto-updater mode, and each of these gets one fixed step. Otherwise it reads the
 * configured install or uninstall list and resolves each name through CreateStep. Prepare then
 * gives every step the context, its StepConfig where one applies, and its position in the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Winstaller.Core.Configuration;
using Winstaller.Core.Implementation;
using Winstaller.Core.Plugins;
using Winstaller.Core.Steps;
using Winstaller.Sdk;

namespace Winstaller.Core
{
    /// <summary>
    /// Turns the configured step names into step instances for the run's mode. Names resolve,
    /// without regard to case, first among the built-in steps, then the plugins' steps, then the
    /// plugins' scripts.
    /// </summary>
    public class StepLoader
    {
        private readonly ILogger _logger;
        private readonly PluginFinder _pluginFinder;

        public StepLoader(ILogger logger, PluginFinder pluginFinder)
        {
            _logger = logger;
            _pluginFinder = pluginFinder;
        }

        /// <summary>The steps of this run, or null when a name matches nothing.</summary>
        public List<IStep>? BuildPipeline(InstallerConfig config, InstallerContext context, bool isUninstall)
        {
            // Skip(1) drops the executable path that GetCommandLineArgs returns first.
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();

            if (args.Contains("-auto-update-install"))
            {
                // The update-install switch takes precedence over every other mode and marks the
                // context as an update.
                context.IsUpdate = true;
                // A null entry means Prepare assigns this step no StepConfig.
                return Prepare(new List<IStep> { new UpdateInstallerStep() }, new List<StepConfig?> { null }, context);
            }

            string exePath = Assembly.GetEntryAssembly()?.Location ?? string.Empty;
            if (new AppModeDetector(new WindowsRegistry()).DetectMode(exePath, config, args) == AppMode.AutoUpdater)
            {
                return Prepare(new List<IStep> { new AutoUpdateInstallStep() }, new List<StepConfig?> { null }, context);
            }

            List<StepConfig> entries;
            if (isUninstall)
            {
                // An uninstall with no configured steps falls back to confirmuninstall, uninstall,
                // then success.
                entries = config.UninstallSteps != null && config.UninstallSteps.Count > 0
                    ? config.UninstallSteps
                    : new List<StepConfig>
                    {
                        new StepConfig { Name = "confirmuninstall" },
                        new StepConfig { Name = "uninstall" },
                        new StepConfig { Name = "success" }
                    };
            }
            else
            {
                // A missing install list gives an empty pipeline rather than a failure.
                entries = config.Steps ?? new List<StepConfig>();
            }

            var steps = new List<IStep>();
            foreach (var entry in entries)
            {
                var step = CreateStep(entry);
                // One unknown name fails the whole pipeline: the error goes to the log and the
                // console, and the caller gets null.
                if (step == null)
                {
                    string message = $"Unknown step '{entry.Name}' in the configuration: no built-in step, plugin step or plugin script has this name.";
                    _logger.Error(message);
                    SessionEnvironment.WriteConsoleError(message);
                    return null;
                }

                steps.Add(step);
            }

            _logger.Debug($"Pipeline: {string.Join(", ", entries.Select(e => e.Name))}");
            return Prepare(steps, entries.Cast<StepConfig?>().ToList(), context);
        }

        private IStep? CreateStep(StepConfig entry)
        {
            // Built-in steps are the creatable IStep classes in InstallStep's namespace within
            // this assembly. The assembly is scanned again for every entry.
            var builtIn = typeof(StepLoader).Assembly.GetTypes()
                .Where(t => t.Namespace == typeof(InstallStep).Namespace && IsCreatableStep(t));
            // Built-ins are searched before plugin steps, so a plugin step that shares a
            // built-in's name is never chosen.
            var stepType = FindByName(builtIn, entry.Name) ?? FindByName(_pluginFinder.StepTypes.Where(IsCreatableStep), entry.Name);
            if (stepType != null)
            {
                return (IStep)Activator.CreateInstance(stepType);
            }

            var scriptType = FindByName(_pluginFinder.ScriptTypes, entry.Name);
            if (scriptType != null)
            {
                // A script is not an IStep, so it is wrapped in a ScriptStep that also receives
                // the entry.
                return new ScriptStep((IScript)Activator.CreateInstance(scriptType), entry);
            }

            return null;
        }

        private static bool IsCreatableStep(Type t)
        {
            // A parameterless constructor is required because Activator.CreateInstance is called
            // without arguments.
            return typeof(IStep).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null;
        }

        private static Type? FindByName(IEnumerable<Type> types, string name)
        {
            return types.FirstOrDefault(t => GetNames(t).Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>The [Step] names, else the class name less "Step" in lower case.</summary>
        private static IEnumerable<string> GetNames(Type type)
        {
            var names = StepReader.GetStepNames(type).ToList();
            if (names.Count == 0)
            {
                // For example, SuccessStep becomes "success". Replace removes every occurrence of
                // "Step", not only a suffix.
                names.Add(type.Name.Replace("Step", "").ToLowerInvariant());
            }

            return names;
        }

        private static List<IStep> Prepare(List<IStep> steps, List<StepConfig?> entries, InstallerContext context)
        {
            for (int i = 0; i < steps.Count; i++)
            {
                var step = steps[i];
                step.Context = context;

                var configProperty = step.GetType().GetProperty("Config", BindingFlags.Instance | BindingFlags.Public);
                // Config is set only through a public, writable property typed exactly StepConfig.
                // Other steps, and the fixed update steps, keep their own.
                if (entries[i] != null && configProperty != null && configProperty.CanWrite && configProperty.PropertyType == typeof(StepConfig))
                {
                    configProperty.SetValue(step, entries[i]);
                }

                // Install steps get a zero-based index. Uninstall steps get a one-based position
                // and the total, so the second of three is step 2 of 3.
                if (step is InstallStep install)
                {
                    install.StepIndex = i;
                }
                else if (step is UninstallStep uninstall)
                {
                    uninstall.CurrentStep = i + 1;
                    uninstall.TotalSteps = steps.Count;
                }
            }

            return steps;
        }
    }
}
