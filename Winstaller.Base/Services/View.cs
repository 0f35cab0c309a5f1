using System;
using System.Linq;
using System.Windows;
using Winstaller.Sdk;

namespace Winstaller.Base.Services
{
    /// <summary>
    /// WPF implementation of IView. Each step with a [WindowsView] gets a fresh page in the main
    /// window, which is created and shown on the first such step; any other step, and every step of
    /// a run without UI, is started directly.
    /// </summary>
    public class View : IView
    {
        private readonly bool _showUi;
        private MainWindow? _mainWindow;

        public View(bool showUi)
        {
            _showUi = showUi;
        }

        public void DisplayStep(IStep step)
        {
            if (step == null) return;

            IStepView? stepView = null;
            var windowsViewAttr = _showUi ? StepReader.GetWindowsView(step.GetType()) : null;
            if (windowsViewAttr != null)
            {
                // Pages and the window belong to the UI thread, while the pipeline calls from a
                // worker thread. Invoke waits, so the page is in place when DisplayStep returns.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    stepView = CreateStepView(windowsViewAttr, step);
                    if (stepView == null) return;

                    if (_mainWindow == null)
                    {
                        _mainWindow = new MainWindow();
                        Application.Current.MainWindow = _mainWindow;
                        _mainWindow.Show();
                    }
                    _mainWindow.SetStepView(stepView);
                });
            }

            // Reached without UI, or when there is no attribute or no page could be built.
            if (stepView == null)
            {
                step.Start(null);
            }
        }

        /// <summary>
        /// An explicit ViewType wins over ViewTypeName. A constructor taking the step's concrete
        /// type is preferred, then a parameterless one; with neither the result is null.
        /// </summary>
        private static IStepView? CreateStepView(WindowsViewAttribute attr, IStep step)
        {
            Type stepType = step.GetType();
            Type? viewType = attr.ViewType;
            if (viewType == null && !string.IsNullOrEmpty(attr.ViewTypeName))
            {
                viewType = ResolveViewType(attr.ViewTypeName!, stepType);
            }
            if (viewType == null) return null;

            var stepCtor = viewType.GetConstructor(new[] { stepType });
            if (stepCtor != null)
            {
                return stepCtor.Invoke(new object[] { step }) as IStepView;
            }

            var parameterlessCtor = viewType.GetConstructor(Type.EmptyTypes);
            return parameterlessCtor?.Invoke(null) as IStepView;
        }

        /// <summary>
        /// The step's assembly is searched first, then this assembly, then every loaded assembly.
        /// Names match on full or simple name, ignoring case, and the first match wins.
        /// </summary>
        private static Type? ResolveViewType(string typeName, Type stepType)
        {
            var assemblies = new[] { stepType.Assembly, typeof(View).Assembly }
                .Concat(AppDomain.CurrentDomain.GetAssemblies());
            foreach (var assembly in assemblies)
            {
                try
                {
                    var viewType = assembly.GetTypes()
                        .FirstOrDefault(t => typeof(IStepView).IsAssignableFrom(t) &&
                                             (string.Equals(t.FullName, typeName, StringComparison.OrdinalIgnoreCase) ||
                                              string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase)));
                    if (viewType != null) return viewType;
                }
                catch
                {
                    // An assembly whose types fail to load is skipped.
                }
            }
            return null;
        }
    }
}
