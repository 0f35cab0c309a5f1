/*
 * Shows installer steps on the console. DisplayStep checks the step's type for a console-view
 * attribute and, if a view can be built, runs that view's ExecuteAsync on a thread-pool task
 * without awaiting it. Otherwise it calls step.Start(null). The view type comes from the
 * attribute's Type or, failing that, from a case-insensitive name search across the step's
 * assembly, this assembly, and then all loaded assemblies. The view is built with a parameterless
 * constructor or one taking the step's runtime type. Every view started by one instance shares a
 * single ConsoleContext.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Winstaller.Sdk;

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>
    /// Console implementation of IView that executes steps with console interaction capabilities.
    /// Supports interactive mode (no --silent) with prompts and automatic mode (--silent) with defaults.
    /// </summary>
    public class ConsoleView : IView
    {
        /// <summary>
        /// In this class it only decides whether a failed console view reports its error.
        /// </summary>
        private readonly bool _isSilent;
        private readonly IConsoleContext _consoleContext;

        /// <summary>
        /// Initializes a new instance of the ConsoleView class.
        /// </summary>
        /// <param name="isSilent">Whether running in silent mode (no interactive prompts).</param>
        public ConsoleView(bool isSilent)
        {
            this._isSilent = isSilent;
            // One context is shared by every step view this instance starts.
            this._consoleContext = new ConsoleContext();
        }

        public void DisplayStep(IStep step)
        {
            if (step == null) return;

            var consoleViewAttr = StepReader.GetConsoleView(step.GetType());
            if (consoleViewAttr != null)
            {
                var consoleView = CreateConsoleStepView(consoleViewAttr, step.GetType(), step);
                if (consoleView != null)
                {
                    // This is fire-and-forget: DisplayStep returns before the view finishes.
                    // Exceptions are caught inside the task, so they surface only as an error
                    // line, and in silent mode they are not reported at all.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await consoleView.ExecuteAsync(step, this._consoleContext);
                        }
                        catch (Exception ex)
                        {
                            if (!this._isSilent)
                            {
                                this._consoleContext.WriteError($"Step execution failed: {ex.Message}");
                            }
                        }
                    });
                    return;
                }
            }

            // Reached when there is no attribute, no resolvable view type, or no usable
            // constructor.
            step.Start(null);
        }

        private IConsoleStepView? CreateConsoleStepView(ConsoleViewAttribute attr, Type stepType, IStep step)
        {
            Type? viewType = attr.ViewType;

            // An explicit ViewType takes precedence, and the name is looked up only when it is
            // absent.
            if (viewType == null && !string.IsNullOrEmpty(attr.ViewTypeName))
            {
                viewType = ResolveViewType(attr.ViewTypeName, stepType);
            }

            if (viewType == null)
            {
                return null;
            }

            // A parameterless constructor is preferred even if a step-taking constructor also
            // exists.
            var parameterlessCtor = viewType.GetConstructor(Type.EmptyTypes);
            if (parameterlessCtor != null)
            {
                return (IConsoleStepView?)parameterlessCtor.Invoke(null);
            }

            var singleArgCtor = viewType.GetConstructor(new[] { stepType });
            if (singleArgCtor != null)
            {
                return (IConsoleStepView?)singleArgCtor.Invoke(new object[] { step });
            }

            // No usable constructor, so the caller falls back to starting the step directly.
            return null;
        }

        private Type? ResolveViewType(string typeName, Type stepType)
        {
            // First, try to find in the step's assembly
            try
            {
                // A type matches on either its full or short name, ignoring case, so "MyView"
                // finds "Some.Ns.MyView". The first match in GetTypes order wins. If GetTypes
                // throws, the catch moves on to the next search.
                var viewType = stepType.Assembly.GetTypes()
                    .FirstOrDefault(t => typeof(IConsoleStepView).IsAssignableFrom(t) &&
                                         (string.Equals(t.FullName, typeName, StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase)));
                if (viewType != null)
                {
                    return viewType;
                }
            }
            catch
            {
            }

            // Then try in this assembly (where ConsoleView lives)
            try
            {
                // Second place searched, using the same matching rules.
                var viewType = typeof(ConsoleView).Assembly.GetTypes()
                    .FirstOrDefault(t => typeof(IConsoleStepView).IsAssignableFrom(t) &&
                                         (string.Equals(t.FullName, typeName, StringComparison.OrdinalIgnoreCase) ||
                                          string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase)));
                if (viewType != null)
                {
                    return viewType;
                }
            }
            catch
            {
            }

            // Finally, search all loaded assemblies
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var viewType = assembly.GetTypes()
                        .FirstOrDefault(t => typeof(IConsoleStepView).IsAssignableFrom(t) &&
                                             (string.Equals(t.FullName, typeName, StringComparison.OrdinalIgnoreCase) ||
                                              string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase)));
                    if (viewType != null)
                    {
                        return viewType;
                    }
                }
                catch
                {
                }
            }

            // Null makes CreateConsoleStepView return null, so DisplayStep starts the step
            // directly.
            return null;
        }
    }
}
