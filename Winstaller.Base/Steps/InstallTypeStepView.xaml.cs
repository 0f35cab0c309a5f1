/*
 * Lets the user choose where to install, either a per-user folder under %localappdata%, a
 * system-wide folder under %programfiles%, or a browsed custom folder, and whether to create
 * desktop and Start menu shortcuts. The first Loaded reads InstallerConfig and the step's own
 * properties to decide what is visible, restores earlier choices from the wizard context, selects
 * a radio button and builds the path preview. Every path change then ends in UpdateDiskSpace,
 * which compares free space with the required size and turns Next on or off. _isInternalPathUpdate
 * brackets programmatic changes so the Checked and TextChanged handlers ignore them. OnNext
 * validates the path and space before saving the selection to the context, while OnBack saves
 * without validating.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using Winstaller.Core;
using Winstaller.Core.Configuration;
using Winstaller.Core.Context;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;
using Winstaller.Sdk;
using Winstaller.Sdk.Services;
using DataFormats = System.Windows.DataFormats;
using DialogResult = System.Windows.Forms.DialogResult;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using TextAlignment = System.Windows.TextAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Winstaller.Base.Steps
{
    public partial class InstallTypeStepView : StepViewBase
    {
        private readonly InstallTypeStep _step;
        /// <summary>
        /// Null or empty means the shown path is derived from the selected radio button; a
        /// non-empty value is a typed, browsed or restored path that takes precedence over that
        /// default.
        /// </summary>
        private string _customPath;
        /// <summary>
        /// True while code itself sets PathTextBox or a radio button, so the change handlers return
        /// early instead of clearing or overwriting _customPath.
        /// </summary>
        private bool _isInternalPathUpdate;
        /// <summary>
        /// Loaded can fire again when the user returns to this step; this flag limits the full
        /// setup to the first time.
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Holds the runtime size computed by InstallSizeCalculator, so it is calculated at most
        /// once per view instance.
        /// </summary>
        private InstallSizeResult? _cachedSizeResult;

        public InstallTypeStepView(InstallTypeStep step)
        {
            InitializeComponent();
            _step = step;
            Step = step;
            Loaded += InstallTypeStepView_Loaded;
        }

        private void InstallTypeStepView_Loaded(object sender, RoutedEventArgs e)
        {
            // Configure navigation buttons
            this.IsBackVisible = true;
            this.IsBackEnabled = true;
            this.IsNextVisible = true;
            this.IsNextEnabled = true;
            this.IsCancelVisible = true;
            this.IsCancelEnabled = true;
            this.IsFinishVisible = false;

            // Re-entering the step: re-run the disk-space check for the current path
            // but skip the rest of the initialization so the user's previously
            // chosen path, shortcuts and install type are kept.
            if (_isInitialized)
            {
                UpdateDiskSpace(PathTextBox.Text);
                return;
            }

            // Set dynamic localizable texts
            this.Title = LocalizationManager.GetString("InstallTypeStep_Title");
            this.Header = LocalizationManager.GetString("InstallTypeStep_Header");
            HeaderTextBlock.Text = this.Header;
            DescriptionTextBlock.Text = LocalizationManager.GetString("InstallTypeStep_Description");
            LocalLabel.Text = LocalizationManager.GetString("InstallTypeStep_LocalLabel");
            LocalDesc.Text = LocalizationManager.GetString("InstallTypeStep_LocalDesc");
            SystemLabel.Text = LocalizationManager.GetString("InstallTypeStep_SystemLabel");
            SystemDesc.Text = LocalizationManager.GetString("InstallTypeStep_SystemDesc");
            PathLabel.Text = LocalizationManager.GetString("InstallTypeStep_PathLabel");
            BrowseButton.Content = LocalizationManager.GetString("InstallTypeStep_Browse");
            DesktopShortcutCheckBox.Content = LocalizationManager.GetString("InstallTypeStep_DesktopShortcut");
            StartMenuShortcutCheckBox.Content = LocalizationManager.GetString("InstallTypeStep_StartMenuShortcut");

            var config = _step.Context.GetService<InstallerConfig>();

            // 1. Determine if custom directory selection is allowed
            var allowCustom = config?.Installation?.AllowCustomDir ?? false;
            if (_step.Config != null)
            {
                if (_step.Config.Properties.TryGetValue("allowcustomdir", out var allowCustomVal))
                {
                    try { allowCustom = Convert.ToBoolean(allowCustomVal); } catch { }
                }
                else if (_step.Config.Properties.TryGetValue("allowcustompath", out var allowCustomAltVal))
                {
                    try { allowCustom = Convert.ToBoolean(allowCustomAltVal); } catch { }
                }
            }

            BrowseButton.Visibility = allowCustom ? Visibility.Visible : Visibility.Collapsed;
            CustomPathPanel.Visibility = allowCustom ? Visibility.Visible : Visibility.Collapsed;
            ReadOnlyPathInfoTextBlock.Visibility = allowCustom ? Visibility.Collapsed : Visibility.Visible;

            // The box is read-only and unfocusable even when custom paths are allowed, so its text
            // changes only through the code in this view (radio choice or Browse).
            PathTextBox.IsReadOnly = true;
            PathTextBox.Focusable = false;

            // 2. Determine if shortcuts should be visible
            var showDesktop = config?.Shortcut?.Desktop != null;
            var showStartMenu = config?.Shortcut?.Menu != null;

            if (_step.Config != null)
            {
                if (_step.Config.Properties.TryGetValue("desktop", out var desktopVal) || _step.Config.Properties.TryGetValue("desktopshortcut", out desktopVal))
                {
                    try { showDesktop = Convert.ToBoolean(desktopVal); } catch { }
                }
                if (_step.Config.Properties.TryGetValue("menu", out var menuVal) || _step.Config.Properties.TryGetValue("startmenushortcut", out menuVal))
                {
                    try { showStartMenu = Convert.ToBoolean(menuVal); } catch { }
                }
            }

            DesktopShortcutCheckBox.Visibility = showDesktop ? Visibility.Visible : Visibility.Collapsed;
            StartMenuShortcutCheckBox.Visibility = showStartMenu ? Visibility.Visible : Visibility.Collapsed;
            ShortcutsPanel.Visibility = (showDesktop || showStartMenu) ? Visibility.Visible : Visibility.Collapsed;

            // Restore saved state if the user navigated back to this step
            if (showDesktop)
            {
                if (_step.Context.Data.TryGetValue(ContextDataKeys.ShortcutDesktop, out var savedDesktop) && bool.TryParse(savedDesktop, out bool desktopChecked))
                    DesktopShortcutCheckBox.IsChecked = desktopChecked;
                else
                    DesktopShortcutCheckBox.IsChecked = config?.Shortcut?.Desktop?.Default ?? true;
            }

            if (showStartMenu)
            {
                if (_step.Context.Data.TryGetValue(ContextDataKeys.ShortcutStartMenu, out var savedStartMenu) && bool.TryParse(savedStartMenu, out bool startMenuChecked))
                    StartMenuShortcutCheckBox.IsChecked = startMenuChecked;
                else
                    StartMenuShortcutCheckBox.IsChecked = config?.Shortcut?.Menu?.Default ?? true;
            }

            // 3. Resolve absolute paths for default installations
            var resolver = new PathVariableResolver();
            resolver.SetVariable("appname", _step.Context.AppName);

            var dir = _step.Context.Data.TryGetValue(ContextDataKeys.InstallationDir, out var configuredDir) && !string.IsNullOrEmpty(configuredDir) ? configuredDir : "%appname%";

            string localPath = resolver.Resolve(Path.Combine("%localappdata%", dir));
            string systemPath = resolver.Resolve(Path.Combine("%programfiles%", dir));

            // 4. Initialize custom path (preserving previous custom input if any)
            if (!string.IsNullOrEmpty(_step.Context.InstallationPath) &&
                !string.Equals(_step.Context.InstallationPath, localPath, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(_step.Context.InstallationPath, systemPath, StringComparison.OrdinalIgnoreCase))
            {
                _customPath = _step.Context.InstallationPath;
            }

            // 5. Determine which radio button to select
            var currentPath = string.IsNullOrEmpty(_customPath) ? (_step.Context.InstallationPath ?? string.Empty) : _customPath;
            bool isLocal = PathService.IsUserDirectory(currentPath);

            _isInternalPathUpdate = true;
            try
            {
                if (isLocal)
                    LocalRadioButton.IsChecked = true;
                else
                    SystemRadioButton.IsChecked = true;
            }
            finally
            {
                _isInternalPathUpdate = false;
            }

            // Fills the path box, the info text and the disk-space line from _customPath or the
            // selected radio button.
            UpdatePathPreview();

            _isInitialized = true;
        }

        /// <summary>
        /// A real user click drops any custom path, so the preview falls back to the default folder
        /// under the chosen root.
        /// </summary>
        private void LocalRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInternalPathUpdate) return;
            _customPath = null;
            UpdatePathPreview();
        }

        private void SystemRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (_isInternalPathUpdate) return;
            _customPath = null;
            UpdatePathPreview();
        }

        /// <summary>
        /// Every real edit becomes the custom path. For rooted input, the radio buttons are moved
        /// to match under the guard, so their Checked handlers do not wipe the path that was just
        /// recorded. The disk check runs directly instead of through UpdatePathPreview.
        /// </summary>
        private void PathTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isInternalPathUpdate) return;

            var typedPath = PathTextBox.Text;
            _customPath = typedPath;

            // If user types a root directory path, sync the radio buttons accordingly
            if (!string.IsNullOrWhiteSpace(typedPath) && System.IO.Path.IsPathRooted(typedPath))
            {
                _isInternalPathUpdate = true;
                try
                {
                    if (PathService.IsUserDirectory(typedPath))
                    {
                        if (LocalRadioButton.IsChecked != true)
                            LocalRadioButton.IsChecked = true;
                    }
                    else
                    {
                        if (SystemRadioButton.IsChecked != true)
                            SystemRadioButton.IsChecked = true;
                    }
                }
                finally
                {
                    _isInternalPathUpdate = false;
                }
            }

            // Invoke direct disk calculation without resetting radio selections
            UpdateDiskSpace(typedPath);
        }

        /// <summary>
        /// Opens the WinForms folder dialog at the current path and ensures the chosen folder ends
        /// with the configured install dir. For example, picking D:\Apps with suffix Foo gives
        /// D:\Apps\Foo, while picking D:\Apps\Foo keeps it as is. Any exception is swallowed.
        /// </summary>
        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = LocalizationManager.GetString("DefaultStep_BrowseDescription");
                    dialog.SelectedPath = PathTextBox.Text;
                    dialog.ShowNewFolderButton = true;

                    if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                    {
                        // Trailing separators are removed so the suffix test and Path.Combine do
                        // not see a doubled separator.
                        string basePath = dialog.SelectedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                        var resolver = new PathVariableResolver();
                        resolver.SetVariable("appname", _step.Context.AppName);

                        var dir = _step.Context.Data.TryGetValue(ContextDataKeys.InstallationDir, out var configuredDir) && !string.IsNullOrEmpty(configuredDir) ? configuredDir : "%appname%";

                        // The suffix is normalized to the platform separator and trimmed at both
                        // ends, so "Foo/Bar/" compares as Foo\Bar.
                        string expectedSuffix = resolver.Resolve(dir)
                            .Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar)
                            .Trim(System.IO.Path.DirectorySeparatorChar);

                        if (!string.IsNullOrEmpty(expectedSuffix))
                        {
                            var normBasePath = basePath.Replace(System.IO.Path.AltDirectorySeparatorChar, System.IO.Path.DirectorySeparatorChar);
                            // Requiring a separator before the suffix means D:\MyFoo is not taken
                            // as already ending in Foo.
                            if (!normBasePath.EndsWith(System.IO.Path.DirectorySeparatorChar + expectedSuffix, StringComparison.OrdinalIgnoreCase))
                            {
                                // If the selected base path is a drive root, do not double separator
                                string parentPath = PathService.IsRootDirectory(dialog.SelectedPath) ? dialog.SelectedPath : basePath;
                                basePath = Path.Combine(parentPath, expectedSuffix);
                            }
                        }

                        _customPath = basePath;

                        // The guard keeps TextChanged and the radio handlers from resetting
                        // _customPath, so the disk check is called explicitly here.
                        _isInternalPathUpdate = true;
                        try
                        {
                            PathTextBox.Text = _customPath;
                            ReadOnlyPathInfoTextBlock.Text = LocalizationManager.GetString("InstallTypeStep_DefaultLocationInfo", _customPath);

                            // Match selected path and sync radio button selection visually
                            if (PathService.IsUserDirectory(_customPath))
                                LocalRadioButton.IsChecked = true;
                            else
                                SystemRadioButton.IsChecked = true;

                            UpdateDiskSpace(_customPath);
                        }
                        finally
                        {
                            _isInternalPathUpdate = false;
                        }
                    }
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Shows either the custom path or the default built from the selected root plus the
        /// configured dir (or %appname%), then refreshes the disk-space line. On an error, both
        /// text fields show the message and the disk line is not updated.
        /// </summary>
        private void UpdatePathPreview()
        {
            try
            {
                if (!string.IsNullOrEmpty(_customPath))
                {
                    // The guard stops PathTextBox_TextChanged from treating this assignment as
                    // user input.
                    _isInternalPathUpdate = true;
                    PathTextBox.Text = _customPath;
                    _isInternalPathUpdate = false;

                    ReadOnlyPathInfoTextBlock.Text = LocalizationManager.GetString("InstallTypeStep_DefaultLocationInfo", _customPath);
                    UpdateDiskSpace(_customPath);
                }
                else
                {
                    var resolver = new PathVariableResolver();
                    resolver.SetVariable("appname", _step.Context.AppName);

                    // The Local button maps to %localappdata%; otherwise, even with no button
                    // checked, %programfiles% is used.
                    string rootEnvVar = (LocalRadioButton.IsChecked == true) ? "%localappdata%" : "%programfiles%";

                    var dir = _step.Context.Data.TryGetValue(ContextDataKeys.InstallationDir, out var configuredDir) && !string.IsNullOrEmpty(configuredDir) ? configuredDir : "%appname%";
                    string rawPath = System.IO.Path.Combine(rootEnvVar, dir);
                    string resolvedPath = resolver.Resolve(rawPath);

                    _isInternalPathUpdate = true;
                    PathTextBox.Text = resolvedPath;
                    _isInternalPathUpdate = false;

                    ReadOnlyPathInfoTextBlock.Text = LocalizationManager.GetString("InstallTypeStep_DefaultLocationInfo", resolvedPath);
                    UpdateDiskSpace(resolvedPath);
                }
            }
            catch (Exception ex)
            {
                _isInternalPathUpdate = true;
                PathTextBox.Text = "Error: " + ex.Message;
                _isInternalPathUpdate = false;
                ReadOnlyPathInfoTextBlock.Text = "Error: " + ex.Message;
            }
        }

        /// <summary>
        /// Free space comes from the IFileSystem service when it is registered, otherwise from
        /// DriveInfo for the path's root. -1 means unknown, is shown as "---" and never blocks. The
        /// required size is RequiredSpace from config or, when that is not positive, the cached
        /// runtime size, prefixed with "~" if external items were missing. Next is disabled only
        /// when both values are known and free &lt; required: for example, 500 MB required and 200
        /// MB free shows the crimson warning. Any exception clears the text and enables Next.
        /// </summary>
        private void UpdateDiskSpace(string path)
        {
            try
            {
                long free = -1;
                var fs = _step.Context.GetService<IFileSystem>();

                if (fs != null)
                {
                    free = fs.GetAvailableFreeSpace(path);
                }
                else
                {
                    try
                    {
                        // GetFullPath resolves relative input against the current directory. An
                        // invalid path or a drive that is not ready leaves free at -1.
                        string fullPath = System.IO.Path.GetFullPath(path);
                        string root = System.IO.Path.GetPathRoot(fullPath);
                        if (!string.IsNullOrEmpty(root))
                        {
                            var di = new DriveInfo(root);
                            if (di.IsReady)
                            {
                                free = di.AvailableFreeSpace;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                var config = _step.Context.GetService<InstallerConfig>();
                long required = config?.Installation?.RequiredSpace ?? 0;
                bool isEstimate = false;

                if (required <= 0)
                {
                    var result = GetRuntimeSize(config, fs);
                    required = result.TotalBytes;
                    isEstimate = result.HasMissingExternal;
                }

                string reqStr = (isEstimate ? "~" : string.Empty) + PathService.FormatBytes(required);
                string freeStr = free >= 0 ? PathService.FormatBytes(free) : "---";

                if (free >= 0 && required > 0 && free < required)
                {
                    var insufficient = LocalizationManager.GetString("InstallTypeStep_DiskSpaceInsufficient");
                    DiskSpaceTextBlock.Text = LocalizationManager.GetString("InstallTypeStep_DiskSpace", reqStr, freeStr) + $" ({insufficient})";
                    DiskSpaceTextBlock.Foreground = System.Windows.Media.Brushes.Crimson;
                    IsNextEnabled = false;
                }
                else
                {
                    DiskSpaceTextBlock.Text = LocalizationManager.GetString("InstallTypeStep_DiskSpace", reqStr, freeStr);
                    DiskSpaceTextBlock.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                    IsNextEnabled = true;
                }
            }
            catch
            {
                DiskSpaceTextBlock.Text = string.Empty;
                IsNextEnabled = true;
            }
        }

        /// <summary>
        /// Later calls return the first result even if different config or fileSystem arguments are
        /// passed, and the chosen path does not affect the cached size.
        /// </summary>
        private InstallSizeResult GetRuntimeSize(InstallerConfig config, IFileSystem fileSystem)
        {
            if (_cachedSizeResult.HasValue)
                return _cachedSizeResult.Value;

            var result = InstallSizeCalculator.Calculate(
                _step.Context,
                config,
                fileSystem,
                _step.Context.GetService<IPathVariableResolver>(),
                _step.Context.GetService<ILogger>()
            );

            _cachedSizeResult = result;
            return result;
        }

        /// <summary>
        /// Repeats the space check against the current PathTextBox text when Next is pressed. It
        /// passes when the required size is zero or unknown, when free space is unknown, or on any
        /// exception. It shows an error and returns false only when free &lt; required.
        /// </summary>
        private bool ValidateDiskSpace()
        {
            try
            {
                var config = _step.Context.GetService<InstallerConfig>();
                var fs = _step.Context.GetService<IFileSystem>();

                long required = config?.Installation?.RequiredSpace ?? 0;

                if (required <= 0)
                {
                    required = GetRuntimeSize(config, fs).TotalBytes;
                }

                if (required <= 0) return true;

                string testPath = PathTextBox.Text;
                long free = -1;

                if (fs != null)
                {
                    free = fs.GetAvailableFreeSpace(testPath);
                }
                else
                {
                    try
                    {
                        string fullPath = System.IO.Path.GetFullPath(testPath);
                        string root = System.IO.Path.GetPathRoot(fullPath);
                        if (!string.IsNullOrEmpty(root))
                        {
                            var di = new DriveInfo(root);
                            if (di.IsReady)
                            {
                                free = di.AvailableFreeSpace;
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                if (free >= 0 && free < required)
                {
                    string reqStr = PathService.FormatBytes(required);
                    string freeStr = PathService.FormatBytes(free);
                    string message = LocalizationManager.GetString("InstallTypeStep_ErrorNotEnoughSpace", reqStr, freeStr);
                    string title = LocalizationManager.GetString("InstallTypeStep_ErrorNotEnoughSpaceTitle");

                    AlertDialog.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            catch
            {
                // Fail silently on access error and let user proceed
            }

            return true;
        }

        /// <summary>
        /// Stores the path exactly as displayed and the type as "local" or "system". Shortcut flags
        /// are written as lowercase "true"/"false", and only for visible boxes, so hidden options
        /// keep whatever the context already held. The Loaded handler reads these values back when
        /// the step is shown again.
        /// </summary>
        private void SaveSelectionToContext()
        {
            _step.Context.InstallationPath = PathTextBox.Text;
            _step.Context.Data[ContextDataKeys.InstallationType] = LocalRadioButton.IsChecked == true ? "local" : "system";
            if (DesktopShortcutCheckBox.Visibility == Visibility.Visible)
                _step.Context.Data[ContextDataKeys.ShortcutDesktop] = (DesktopShortcutCheckBox.IsChecked == true).ToString().ToLowerInvariant();
            if (StartMenuShortcutCheckBox.Visibility == Visibility.Visible)
                _step.Context.Data[ContextDataKeys.ShortcutStartMenu] = (StartMenuShortcutCheckBox.IsChecked == true).ToString().ToLowerInvariant();
        }

        /// <summary>
        /// The trimmed text is used only for validation, and the untrimmed text is what gets saved.
        /// Checks run in order (empty, drive root, disk space), and the first failure keeps the
        /// user here without saving anything.
        /// </summary>
        public override void OnNext()
        {
            var path = PathTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                AlertDialog.Show(
                    LocalizationManager.GetString("DefaultStep_PathEmptyMessage"),
                    LocalizationManager.GetString("DefaultStep_ValidationErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Reject, keeping the user on this step, if the selected folder is a drive root.
            if (PathService.IsRootDirectory(path))
            {
                AlertDialog.Show(
                    LocalizationManager.GetString("InstallTypeStep_ErrorRootDirectory"),
                    LocalizationManager.GetString("DefaultStep_ValidationErrorTitle"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Check if target drive has enough space, keeping user on this step if not
            if (!ValidateDiskSpace())
            {
                return;
            }

            SaveSelectionToContext();
            _step.RaiseNext();
        }

        /// <summary>
        /// Saves without validation so that returning to this step restores the same choices.
        /// </summary>
        public override void OnBack()
        {
            SaveSelectionToContext();
            _step.RaiseBack();
        }

        /// <summary>
        /// Cancel leaves the context untouched.
        /// </summary>
        public override void OnCancel()
        {
            _step.RaiseCanceled();
        }
    }
}
