/*
 * Hosts the installer's single window: it builds a sidebar from App.StepsList, displays whichever
 * step view SetStepView is given, and passes footer button clicks to that view. The first step's
 * Context supplies the InstallerConfig that sets the title, size and sidebar visibility. In
 * updater mode the window becomes a compact progress box with no sidebar or buttons. SetStepView
 * maps the view back to its step, finds the matching sidebar item by plugin name, and marks
 * earlier items as completed. Window closing is intercepted: a cancellable step gets a
 * confirmation dialog, critical work blocks the close, and other closes shut the application down
 * with an exit code.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using Winstaller.Sdk;
using Winstaller.Core.Steps;
using Winstaller.Core.Configuration;
using Winstaller.Core.Services;

namespace Winstaller.Base
{
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// App.AppName is also used as the {0} argument when formatting window titles.
        /// </summary>
        public string AppName
        {
            get { return App.AppName; }
        }

        public string AppVersionDisplay
        {
            get
            {
                // The version comes from the InstallerConfig first, then from the context's
                // AppVersion, and is empty if neither is set or App.StepsList is empty.
                var ctx = App.StepsList.FirstOrDefault()?.Context;
                var config = ctx?.GetService<InstallerConfig>();
                string? version = config?.Version;
                if (string.IsNullOrWhiteSpace(version))
                    version = ctx?.AppVersion;
                
                if (string.IsNullOrWhiteSpace(version))
                    return string.Empty;
                    
                // Normalize: if it already starts with 'v' or 'V', keep it as is, otherwise prepend 'v'
                version = version.Trim();
                // For example, "1.2.0" becomes "v1.2.0" and " V2.0 " becomes "V2.0". A
                // whitespace-only version already returned empty above, so Trim never produces an
                // empty result here.
                return version.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? version : "v" + version;
            }
        }

        /// <summary>
        /// This starts as null despite the non-nullable type until SetStepView runs, which is why
        /// ConfirmAndCancel and the closing handler test it for null.
        /// </summary>
        private IStepView _currentStepView = null!;
        public IStepView CurrentStepView
        {
            get => _currentStepView;
            private set
            {
                // PropertyChanged is raised only when the reference changes, so passing the same
                // view again does not notify the binding.
                if (_currentStepView != value)
                {
                    _currentStepView = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// The sidebar is bound to this list, which InitializeSteps clears and refills.
        /// </summary>
        public ObservableCollection<SidebarStepItem> Steps { get; } = new ObservableCollection<SidebarStepItem>();

        public MainWindow()
        {
            InitializeComponent();
            // Setting the window as its own DataContext lets the XAML bind to AppName,
            // AppVersionDisplay, CurrentStepView and Steps.
            DataContext = this;

            // Wire up closing event
            this.Closing += MainWindow_Closing;

            // Localize Footer buttons
            var config = App.StepsList.FirstOrDefault()?.Context?.GetService<InstallerConfig>();
            // config is null when there are no steps or no InstallerConfig service, and
            // UpdateWindowTitle then uses only the localized templates.
            UpdateWindowTitle(config);
            
            CancelButton.Content = LocalizationManager.GetString("Button_Cancel");
            PreviousButton.Content = LocalizationManager.GetString("Button_Previous");
            NextButton.Content = LocalizationManager.GetString("Button_Next");
            FinishButton.Content = LocalizationManager.GetString("Button_Finish");

            InitializeSteps();

            // Updater mode ignores the Appearance settings entirely.
            if (App.IsUpdaterMode)
            {
                // Compact progress window — no sidebar, nav bar, or separators.
                SidebarColumn.Width = new GridLength(0);
                SidebarBorder.Visibility = Visibility.Collapsed;
                BottomSeparator.Visibility = Visibility.Collapsed;
                NavigationButtonsGrid.Visibility = Visibility.Collapsed;
                StepContentControl.Margin = new Thickness(24, 20, 24, 16);
                Width = 460;
                Height = 160;
            }
            else
            {
                // Apply Dynamic Appearance options from configuration
                if (config?.Appearance != null)
                {
                    // Hiding navigation collapses only the sidebar, and the footer buttons stay
                    // visible.
                    if (!config.Appearance.ShowNavigation)
                    {
                        SidebarColumn.Width = new GridLength(0);
                        SidebarBorder.Visibility = Visibility.Collapsed;
                    }
                    // Only positive sizes are applied, so 0 keeps the size defined in the XAML.
                    if (config.Appearance.Width > 0) Width = config.Appearance.Width;
                    if (config.Appearance.Height > 0) Height = config.Appearance.Height;
                }
            }
        }

        private void UpdateWindowTitle(InstallerConfig? config)
        {
            if (App.IsUpdaterMode)
            {
                // A configured updater title is used exactly as written, with no formatting.
                if (config?.Updater != null && !string.IsNullOrEmpty(config.Updater.WindowTitle))
                {
                    Title = config.Updater.WindowTitle;
                    return;
                }

                var updaterTemplate = LocalizationManager.GetString("App_WindowTitle_Updater");
                // If the lookup returns the key itself, that counts as a missing translation, the
                // same test InitializeSteps uses for sidebar titles.
                if (string.IsNullOrEmpty(updaterTemplate) || updaterTemplate == "App_WindowTitle_Updater")
                {
                    updaterTemplate = LocalizationManager.GetString("Updater_Title") ?? "Software Update";
                }
                // string.Format throws FormatException on malformed placeholders such as "{x}",
                // and the raw template is then used. A template without {0} simply leaves out
                // AppName.
                try
                {
                    Title = string.Format(updaterTemplate, AppName);
                }
                catch
                {
                    Title = updaterTemplate;
                }
                return;
            }

            string titleTemplate = LocalizationManager.GetString(App.IsUninstallMode ? "App_WindowTitle_Uninstall" : "App_WindowTitle_Install");
            try
            {
                Title = string.Format(titleTemplate, AppName);
            }
            catch
            {
                Title = titleTemplate;
            }
        }

        /// <summary>
        /// Numbers count only the items that are shown. For example, steps A, hidden B and C are
        /// numbered 1 and 2 with no gap. Visibility is checked once, against the first step's
        /// context, because this runs only from the constructor.
        /// </summary>
        private void InitializeSteps()
        {
            Steps.Clear();
            int number = 1;
            var ctx = App.StepsList.FirstOrDefault()?.Context;
            // The plugin name is the first registered step name, or else the class name with
            // "Step" removed and lowercased: "LicenseStep" becomes "license". SetStepView derives
            // the name the same way so the two can match.
            foreach (var step in App.StepsList)
            {
                // Determine plugin name for icon resolution
                string pluginName = StepReader.GetStepNames(step.GetType()).FirstOrDefault() ?? step.GetType().Name.Replace("Step", "").ToLowerInvariant();
                
                // Skip invisible/automated background steps from visual progress sidebar completely
                if (pluginName == "auto-update-install" || pluginName == "autoupdateinstall" || 
                    pluginName == "updatechecker" || pluginName == "updateinstaller")
                {
                    // These steps never get a sidebar item, so SetStepView finds no match for them
                    // and leaves the markers unchanged.
                    continue;
                }

                // Evaluate visibility
                if (ctx != null && step is IStepVisibility visibility && !visibility.ShouldShow(ctx))
                {
                    continue;
                }

                // Get localized display title based on common localization keys
                string localizedTitle = LocalizationManager.GetString(pluginName);
                // ToTitleCase turns an untranslated "license" into "License".
                if (localizedTitle == pluginName)
                {
                    // Fallback to TitleCase formatting if no translation exists
                    localizedTitle = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(pluginName);
                }

                Steps.Add(new SidebarStepItem
                {
                    Title = localizedTitle,
                    PluginName = pluginName,
                    Number = number++,
                    IsActive = false,
                    IsCompleted = false
                });
            }
        }

        /// <summary>
        /// The step is found in this order: the SDK base's Step, a field named _step or step, a
        /// property named Step, and finally a type-name match. A candidate that is null or not an
        /// IStep moves on to the next method.
        /// </summary>
        private IStep? GetStepFromView(IStepView view)
        {
            if (view == null) return null;

            // 1. Attempt public property or field match if view is StepViewBase
            if (view is Winstaller.Sdk.StepViewBase viewBase && viewBase.Step != null)
            {
                return viewBase.Step;
            }

            // 2. Attempt reflection on _step or step field/property
            var stepField = view.GetType().GetField("_step", BindingFlags.Instance | BindingFlags.NonPublic) ??
                            view.GetType().GetField("step", BindingFlags.Instance | BindingFlags.NonPublic) ??
                            view.GetType().GetField("_step", BindingFlags.Instance | BindingFlags.Public) ??
                            view.GetType().GetField("step", BindingFlags.Instance | BindingFlags.Public);
            if (stepField != null)
            {
                // The field is matched by name only, so a value of another type is cast to null
                // and lookup continues.
                var val = stepField.GetValue(view) as IStep;
                if (val != null) return val;
            }

            var stepProp = view.GetType().GetProperty("Step", BindingFlags.Instance | BindingFlags.Public) ??
                           view.GetType().GetProperty("Step", BindingFlags.Instance | BindingFlags.NonPublic);
            if (stepProp != null)
            {
                var val = stepProp.GetValue(view) as IStep;
                if (val != null) return val;
            }

            // 3. Fallback: match by stepping name convention
            string stepName = view.GetType().Name.Replace("View", "");
            // Every "View" is removed from the name, so "ConfirmStepView" looks for a step type
            // named "ConfirmStep". The result is null if no step type has that exact name.
            return App.StepsList.FirstOrDefault(s => s.GetType().Name == stepName);
        }

        public void SetStepView(IStepView view)
        {
            CurrentStepView = view;

            // Re-apply titles to ensure localization is always applied and correctly structured
            var config = App.StepsList.FirstOrDefault()?.Context?.GetService<InstallerConfig>();
            // The title is re-applied on every view change.
            UpdateWindowTitle(config);

            // Update Sidebar active/completed markers
            var step = GetStepFromView(view);
            if (step != null)
            {
                var pluginNames = StepReader.GetStepNames(step.GetType());
                string activePluginName = pluginNames.FirstOrDefault() ?? step.GetType().Name.Replace("Step", "").ToLowerInvariant();

                // The match ignores case and returns the first item with that plugin name.
                var activeSidebarItem = Steps.FirstOrDefault(s => 
                    s.PluginName.Equals(activePluginName, StringComparison.OrdinalIgnoreCase));

                // A step without a sidebar item, either hidden or background, keeps the previous
                // view's markers.
                if (activeSidebarItem != null)
                {
                    int activeIndex = Steps.IndexOf(activeSidebarItem);
                    for (int i = 0; i < Steps.Count; i++)
                    {
                        // For example, with activeIndex 2 of 4 items, items 0 and 1 are completed,
                        // item 2 is active, and item 3 is neither.
                        Steps[i].IsActive = (i == activeIndex);
                        Steps[i].IsCompleted = (i < activeIndex);
                    }
                }
            }
        }

        private bool _isForceClosing = false;

        /// <summary>
        /// The flag is set before Close so MainWindow_Closing returns at once, with no prompt and
        /// no Shutdown call.
        /// </summary>
        public void ForceClose()
        {
            _isForceClosing = true;
            this.Close();
        }

        private void ConfirmAndCancel()
        {
            // If cancel is hidden or disabled, both the Cancel button and a window close do
            // nothing here.
            if (CurrentStepView != null && CurrentStepView.IsCancelVisible && CurrentStepView.IsCancelEnabled)
            {
                var isUninstall = App.IsUninstallMode;
                var messageKey = isUninstall ? "Message_ConfirmUninstallCancelDescription" : "Message_ConfirmCancelDescription";
                var titleKey = isUninstall ? "Message_ConfirmUninstallCancelTitle" : "Message_ConfirmCancelTitle";

                var dialogResult = AlertDialog.Show(
                    this,
                    LocalizationManager.GetString(messageKey),
                    LocalizationManager.GetString(titleKey),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question
                );

                if (dialogResult == MessageBoxResult.Yes)
                {
                    // The window is not closed here. What happens after the user confirms is up to
                    // the view's OnCancel.
                    CurrentStepView.OnCancel();
                }
            }
        }

        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Bypass for programmatic closure (e.g., App.Shutdown() completion)
            if (_isForceClosing) return;

            if (CurrentStepView != null && CurrentStepView.IsCancelVisible && CurrentStepView.IsCancelEnabled)
            {
                ConfirmAndCancel();
                // The close is cancelled even when the user confirms, so any exit comes from the
                // step's own cancel handling.
                e.Cancel = true;
            }
            else if (CurrentStepView != null && CurrentStepView.IsPerformingCriticalWork)
            {
                // During critical work, closing is blocked silently, with no dialog.
                e.Cancel = true;
            }
            else if (CurrentStepView is Winstaller.Base.Steps.AutoUpdateInstallStepView autoUpdateView)
            {
                // Closing the updater abandons the update and launches the app.
                autoUpdateView.CancelUpdateAndLaunchApp();
                // AutoUpdateInstallStepView hides Cancel, so it skips the first branch and reaches
                // this one unless critical work is running. Any other close falls through to exit
                // code 1.
                App.Current.Shutdown(0);
            }
            else
            {
                // User closed the window manually (e.g. X button or taskbar).
                App.Current.Shutdown(1);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            ConfirmAndCancel();
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            // The footer buttons only forward to the current view, which decides the navigation.
            CurrentStepView?.OnBack();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            CurrentStepView?.OnNext();
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            CurrentStepView?.OnFinish();
        }
    }

    /// <summary>
    /// A sidebar row's display state. Unlike CurrentStepView, every setter raises PropertyChanged
    /// even when the value is unchanged.
    /// </summary>
    public class SidebarStepItem : System.ComponentModel.INotifyPropertyChanged
    {
        private string _title = string.Empty;
        private string _pluginName = string.Empty;
        private bool _isActive = false;
        private bool _isCompleted = false;
        private int _number = 0;

        public string Title { get => _title; set { _title = value; OnPropertyChanged(); } }
        public string PluginName { get => _pluginName; set { _pluginName = value; OnPropertyChanged(); } }
        public bool IsActive { get => _isActive; set { _isActive = value; OnPropertyChanged(); } }
        public bool IsCompleted { get => _isCompleted; set { _isCompleted = value; OnPropertyChanged(); } }
        public int Number { get => _number; set { _number = value; OnPropertyChanged(); } }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }
    }
}
