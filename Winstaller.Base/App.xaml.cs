/*
 * Starts the installer and decides how this process should run. It parses the command-line
 * switches, then loads the config from one of three sources in turn: the payload embedded in the
 * exe, the install manifest (uninstall only), or a JSON file. It may hand the run off to another
 * process, either a temp shadow copy for the auto-updater or an elevated relaunch through UAC. An
 * elevated step worker runs one step and exits. Otherwise the code extracts and collects plugins,
 * takes the single-instance guard, builds the context, services and step pipeline, and runs the
 * orchestrator on a background task that ends the app with exit code 0 or 1. OnExit releases the
 * fields that OnStartup filled and removes the temp plugin and shadow folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Winstaller.Core;
using Winstaller.Core.Configuration;
using Winstaller.Core.Context;
using Winstaller.Core.Implementation;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Models;
using Winstaller.Core.Plugins;
using Winstaller.Core.Services;
using Winstaller.Sdk;
using Winstaller.Sdk.Services;

namespace Winstaller.Base
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Keeps this default only until a config loads; OnStartup then replaces it with
        /// config.Name.
        /// </summary>
        public static string AppName { get; private set; } = "Winstaller";
        /// <summary>
        /// Stays empty until StepLoader builds the pipeline; after that it is the same list
        /// instance the orchestrator runs.
        /// </summary>
        public static List<IStep> StepsList { get; private set; } = new List<IStep>();

        /// <summary>
        /// Holds the folder that OnExit deletes. It is set only when extraction returned an
        /// existing folder, and cleared again when another instance owns that folder.
        /// </summary>
        private string? _extractedPluginsDir;
        /// <summary>
        /// Set only when this process is the shadow updater. The launching process copied this
        /// process's exe into that folder, so OnExit schedules the folder for deletion rather than
        /// deleting it directly.
        /// </summary>
        private string? _shadowUpdaterDir;
        /// <summary>
        /// Kept so OnExit can reuse the same instance. If startup ended before it was assigned,
        /// OnExit creates a fresh WindowsFileSystem instead.
        /// </summary>
        private IFileSystem? _fileSystem;
        /// <summary>
        /// Held for the whole run and released in OnExit. It stays null for elevated step workers
        /// and for any exit that happens before the guard check.
        /// </summary>
        private SingleInstanceGuard? _instanceGuard;
        /// <summary>
        /// Built from the embedded resource bytes and disposed in OnExit. The service resolver
        /// reads this field rather than a captured local.
        /// </summary>
        private ResourceProvider? _resourceProvider;

        /// <summary>
        /// Set first from the -uninstall switch, then forced to true if AppModeDetector reports
        /// Uninstall.
        /// </summary>
        public static bool IsUninstallMode { get; private set; }
        /// <summary>
        /// Set only when AppModeDetector reports AutoUpdater.
        /// </summary>
        public static bool IsUpdaterMode { get; private set; }

        /// <summary>
        /// Each failure path calls Shutdown and then returns at once. Shutdown only requests the
        /// exit, so without the return the rest of the startup would keep running. The success path
        /// returns while a background task still runs, and that task calls Shutdown when it
        /// finishes.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Declared outside the try so the catch blocks at the end can read it. It stays false
            // if an exception is thrown before the switches are parsed.
            bool isSilent = false;
            try
            {
                // Runs first so that every error message below can already be localized.
                LocalizationManager.Initialize();

                bool isUninstall = e.Args.Contains("-uninstall");
                IsUninstallMode = isUninstall;

                bool isExplicitSilent = e.Args.Contains("-silent");
                bool isAutoUpdateInstall = e.Args.Contains("-auto-update-install");
                // An automatic update install counts as silent even without -silent.
                isSilent = isExplicitSilent || isAutoUpdateInstall;

                bool desktopReachable = SessionEnvironment.CanInteractWithDesktop();
                // showUi depends only on -silent and desktop access. With just
                // -auto-update-install on a desktop, isSilent is true and showUi is true. Because
                // the error branches test !isSilent && showUi, those errors go to the console
                // rather than a dialog.
                bool showUi = !isExplicitSilent && desktopReachable;

                string? cliConfigFile = null;
                string? cliLanguage = null;
                LogLevel cliMinLogs = LogLevel.Info;
                // When a switch is given more than once, the last one wins. A -min-logs value that
                // Enum.TryParse rejects leaves the level at Info. Parsing ignores case, so
                // -min-logs=INFO gives LogLevel.Info.
                for (int i = 0; i < e.Args.Length; i++)
                {
                    if (e.Args[i].StartsWith("-config="))
                    {
                        cliConfigFile = e.Args[i].Substring("-config=".Length);
                    }
                    else if (e.Args[i].StartsWith("-lang="))
                    {
                        cliLanguage = e.Args[i].Substring("-lang=".Length);
                    }
                    else if (e.Args[i].StartsWith("-min-logs=") &&
                             Enum.TryParse<LogLevel>(e.Args[i].Substring("-min-logs=".Length), true, out var parsedMinLogs))
                    {
                        cliMinLogs = parsedMinLogs;
                    }
                }

                // Applied with no allow-list so that errors raised while loading the config
                // already use the requested language. It is applied again once the config's
                // allowed languages are known.
                LanguageManager.ConfigureLanguage(cliLanguage);

                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                // The full path of the running exe. It is used to read the embedded payload, to
                // copy the shadow updater, and for mode detection.
                string thisExePath = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName!;

                // A pre-session logger used for messages before the config is loaded; the real
                // FileLogger is created below.
                ILogger preSessionLogger = new InMemoryLogger { MinLogLevel = cliMinLogs };

                // Stays null when the exe carries no embedded config, and the later sources are
                // then tried.
                string? configSource = null;
                InstallerConfig? config = null;

                // 1. Check if we are running a SFX embedded payload
                if (!string.IsNullOrEmpty(thisExePath))
                {
                    // The first and highest-priority source: a config embedded in a
                    // self-extracting exe.
                    configSource = new PayloadExtractor(preSessionLogger).ReadEmbeddedConfig(thisExePath);
                }

                if (!string.IsNullOrEmpty(configSource))
                {
                    // Deserialize embedded JSON string
                    try
                    {
                        // A null result is turned into an exception, so an empty payload is
                        // handled by the same report-and-exit path as malformed JSON.
                        config = JsonHelper.Deserialize<InstallerConfig>(configSource)
                                 ?? throw new Exception("Failed to deserialize embedded configuration");
                    }
                    catch (Exception ex)
                    {
                        var msg = LocalizationManager.GetString("App_Error_EmbeddedConfig", ex.Message);
                        // Reports the error in a dialog only when the run is interactive;
                        // otherwise the message goes to the console. The process then exits with
                        // code 1.
                        if (!isSilent && showUi)
                        {
                            AlertDialog.Show(msg, LocalizationManager.GetString("App_Error")!, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            SessionEnvironment.WriteConsoleError(msg);
                        }
                        Shutdown(1);
                        return;
                    }
                }

                // 2. Uninstall mode: prefer the install manifest over config.json (it is authoritative,
                // matches the version actually installed and carries the recorded uninstall steps).
                var manifestPath = Path.Combine(exeDir, UninstallerService.ManifestFileName);
                // At this point isUninstall reflects only the -uninstall switch, because mode
                // detection runs later. The manifest is used only when no embedded config was
                // found and the file exists next to the exe.
                if (config == null && isUninstall && File.Exists(manifestPath))
                {
                    try
                    {
                        var manifest = JsonHelper.Deserialize<InstallManifest>(File.ReadAllText(manifestPath, System.Text.Encoding.UTF8))
                                       ?? throw new Exception("Manifest is empty or invalid.");

                        // Maps the recorded install location back to an install type. A path under
                        // the user's profile becomes "local", and any other path becomes "system".
                        bool isManifestUserDir = PathService.IsUserDirectory(manifest.InstallationPath);
                        // This config carries only the fields the manifest records; all other
                        // InstallerConfig members keep their defaults.
                        config = new InstallerConfig
                        {
                            Name = manifest.AppName,
                            ProductCode = manifest.ProductCode,
                            RunAsAdmin = manifest.RunAsAdmin,
                            Version = manifest.Version,
                            Installation = new InstallationConfig
                            {
                                Type = isManifestUserDir ? "local" : "system",
                                Dir = manifest.InstallationPath
                            },
                            UninstallSteps = manifest.UninstallSteps
                        };
                    }
                    catch (Exception ex)
                    {
                        var msg = LocalizationManager.GetString("App_Error_ManifestRead", ex.Message);
                        if (!isSilent && showUi)
                        {
                            AlertDialog.Show(msg, LocalizationManager.GetString("App_Error")!, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            SessionEnvironment.WriteConsoleError(msg);
                        }
                        Shutdown(1);
                        return;
                    }
                }

                // 3. Otherwise load from config path
                if (config == null)
                {
                    // Without -config=, the file defaults to config.json in the exe folder. This
                    // assignment also makes the later plugin-path base resolve to the exe folder.
                    if (string.IsNullOrEmpty(cliConfigFile))
                    {
                        cliConfigFile = Path.Combine(exeDir, "config.json");
                    }

                    // A missing file ends the run with code 1, and the message includes the path
                    // that was tried.
                    if (!File.Exists(cliConfigFile))
                    {
                        string failMsg = LocalizationManager.GetString("Message_ConfigNotFound", cliConfigFile);
                        if (!isSilent && showUi)
                        {
                            AlertDialog.Show(failMsg, LocalizationManager.GetString("App_Error") ?? "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            SessionEnvironment.WriteConsoleError(failMsg);
                        }
                        Shutdown(1);
                        return;
                    }

                    try
                    {
                        // Any exception from the loader, including parse or validation errors, is
                        // caught just below and reported with the App_Error_ConfigRead text.
                        config = ConfigLoader.LoadFromFile(cliConfigFile);
                    }
                    catch (Exception ex)
                    {
                        var msg = LocalizationManager.GetString("App_Error_ConfigRead", ex.Message);
                        if (!isSilent && showUi)
                        {
                            AlertDialog.Show(msg, LocalizationManager.GetString("App_Error")!, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        else
                        {
                            SessionEnvironment.WriteConsoleError(msg);
                        }
                        Shutdown(1);
                        return;
                    }
                }

                // Re-apply CLI language against the config's allow-list (authoritative) — done after
                // every path that can supply the config (SFX / manifest / config file).
                LanguageManager.ConfigureLanguage(cliLanguage, config.AllowedLanguages);

                // From here on, AppName reflects the loaded config for code that reads it
                // statically.
                AppName = config.Name;

                // Single source of truth for mode detection (filename + args).
                var detector = new AppModeDetector(new WindowsRegistry());
                // Detection takes the exe path, the config and the arguments, and reads the
                // registry. It can switch the run to uninstall even without -uninstall, although
                // the config source was already chosen above.
                var detectedMode = detector.DetectMode(thisExePath, config, e.Args);
                if (detectedMode == AppMode.Uninstall)
                {
                    isUninstall = true;
                    IsUninstallMode = true;
                }
                else if (detectedMode == AppMode.AutoUpdater)
                {
                    IsUpdaterMode = true;
                }

                // ------------------- SHADOW UPDATER TRAMPOLINE -------------------
                bool isShadow = false;
                string? shadowDirArg = null;
                // --shadow-updater-dir= also marks the shadow role and carries the folder to clean
                // up. Surrounding quotes are trimmed from the value.
                for (int i = 0; i < e.Args.Length; i++)
                {
                    if (e.Args[i].StartsWith("--shadow-updater-dir="))
                    {
                        isShadow = true;
                        shadowDirArg = e.Args[i].Substring("--shadow-updater-dir=".Length).Trim('"');
                    }
                    else if (e.Args[i] == "--shadow-updater")
                    {
                        isShadow = true;
                    }
                }

                char[] trimChars = new char[] { '\\', '/' };
                string normTemp = Path.GetTempPath().TrimEnd(trimChars);
                string? exeDirNormalized = Path.GetDirectoryName(thisExePath)?.TrimEnd(trimChars);

                // A case-insensitive prefix test against the temp folder. A copy already running
                // from temp is not trampolined again.
                bool isRunningFromTemp = !string.IsNullOrEmpty(exeDirNormalized) &&
                                         exeDirNormalized.StartsWith(normTemp, StringComparison.OrdinalIgnoreCase);

                // A shadow run started without a folder argument falls back to the product-code
                // folder, which has no unique suffix.
                if (isShadow)
                {
                    // I am the shadow updater. Set cleanup directory via CLI or default to ProductCode
                    _shadowUpdaterDir = !string.IsNullOrEmpty(shadowDirArg) ? shadowDirArg : Path.Combine(Path.GetTempPath(), "winstaller", "updater", NameNormalizer.Normalize(config.ProductCode));
                }
                else if (detectedMode == AppMode.AutoUpdater && !isAutoUpdateInstall && !isRunningFromTemp && !string.IsNullOrEmpty(thisExePath))
                {
                    // Perform shadow trampoline: copy to unique temp location and launch shadow copy
                    try
                    {
                        var uniqueTempDir = Guid.NewGuid().ToString("N");
                        var tempUpdaterDir = Path.Combine(Path.GetTempPath(), "winstaller", "updater", NameNormalizer.Normalize(config.ProductCode) + "_" + uniqueTempDir);
                        Directory.CreateDirectory(tempUpdaterDir);

                        // The copy overwrites any file of the same name and always takes the
                        // updater file name, whatever the original exe was called.
                        string tempExePath = Path.Combine(tempUpdaterDir, UninstallerService.UpdaterFileName);
                        File.Copy(thisExePath, tempExePath, true);

                        var newArgs = e.Args.ToList();
                        // The shadow reads this back at the top of its own run, and its OnExit
                        // schedules this folder for deletion. The join below quotes it when the
                        // path holds a space.
                        newArgs.Add($"--shadow-updater-dir={tempUpdaterDir}");

                        var psi = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = tempExePath,
                            Arguments = string.Join(" ", newArgs.Select(a => a.Contains(" ") && !a.StartsWith("\"") ? "\"" + a + "\"" : a)),
                            UseShellExecute = true,
                            WorkingDirectory = tempUpdaterDir
                        };

                        // This process does not wait for the shadow copy. It exits with code 0 as
                        // soon as the copy starts.
                        System.Diagnostics.Process.Start(psi);
                        Shutdown(0);
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Fallback to running in-place; log warning
                        preSessionLogger.Warning($"Failed to trampoline updater to temp: {ex.Message}. Continuing in-place.");
                    }
                }
                // -----------------------------------------------------------------

                // Register custom translations from config if present.
                if (config.Translations != null)
                {
                    // Registered before any later localized text is looked up, so the config's
                    // translations take part in those lookups.
                    LocalizationManager.RegisterCustomTranslations(config.Translations);
                }

                // Create the real logger (extraction work below uses it too), then replay any
                // pre-session messages.
                bool isElevateStep = e.Args.Any(arg => arg.StartsWith("-elevate-step=")) || isAutoUpdateInstall;

                string normalizedLogIdentifier = NameNormalizer.Normalize(config.Name);
                // The log is keyed by the normalized app name, so different products log
                // separately.
                ILogger logger = new FileLogger(normalizedLogIdentifier, cliMinLogs, isElevateStep);
                if (preSessionLogger is InMemoryLogger buffered)
                {
                    // Replays everything buffered before this logger existed, such as the
                    // trampoline warning, into the file log.
                    buffered.Replay(logger);
                }

                // Non-interactive / SSH session guards apply to the GUI path only; silent runs are
                // headless by design.
                if (!desktopReachable && !isSilent && !isElevateStep)
                {
                    logger.Error("GUI installer cannot run in a non-interactive or SSH session without -silent mode.");
                    SessionEnvironment.WriteConsoleError("GUI installer cannot run in a non-interactive or SSH session without -silent mode.");
                    Shutdown(1);
                    return;
                }

                // Sweep leftover temp folders from previous runs.
                PluginExtractor.CleanUpOldPlugins(logger);

                // Resolve plugin paths
                var pluginPaths = new List<string>();
                if (!string.IsNullOrEmpty(thisExePath))
                {
                    // Other runs reuse this shared folder keyed by ProductCode and Version, e.g.
                    // <temp>\winstaller\plugins\<code>\<version>. Whichever folder is used is
                    // deleted on exit through _extractedPluginsDir, unless the single-instance
                    // guard turns this run away.
                    string stablePluginsDir = Path.Combine(Path.GetTempPath(), "winstaller", "plugins", NameNormalizer.Normalize(config.ProductCode), NameNormalizer.Normalize(config.Version));

                    // Elevated workers and RunAsAdmin runs (relaunched elevated below) extract their
                    // own copy of the embedded plugins into a per-run folder instead of loading
                    // whatever is found in the shared one.
                    string pluginsDir = isElevateStep || config.RunAsAdmin
                        ? stablePluginsDir + "_" + Guid.NewGuid().ToString("N")
                        : stablePluginsDir;

                    var extractor = new PluginExtractor(logger);
                    // When nothing is extracted or the folder is missing, no embedded plugins are
                    // added and _extractedPluginsDir stays null.
                    var extractedDir = extractor.ExtractPlugins(thisExePath, pluginsDir);
                    if (!string.IsNullOrEmpty(extractedDir) && Directory.Exists(extractedDir))
                    {
                        _extractedPluginsDir = extractedDir;
                        pluginPaths.AddRange(Directory.GetFiles(extractedDir, "*.dll"));
                    }
                }

                // Load external plugins
                if (config.Plugins != null)
                {
                    // Relative plugin paths are resolved against the config file's folder when
                    // cliConfigFile is set, and otherwise against the exe folder. For example,
                    // plugins\a.dll next to D:\setup\config.json becomes D:\setup\plugins\a.dll.
                    string basePath = string.IsNullOrEmpty(cliConfigFile) ? exeDir : (Path.GetDirectoryName(Path.GetFullPath(cliConfigFile)) ?? exeDir);

                    foreach (var pluginPath in config.Plugins)
                    {
                        string resolvedPath = Path.IsPathRooted(pluginPath)
                            ? pluginPath
                            : Path.GetFullPath(Path.Combine(basePath, pluginPath));

                        // Missing files are skipped without a message. A path already collected,
                        // compared without regard to case, is not added twice.
                        if (File.Exists(resolvedPath) && !pluginPaths.Contains(resolvedPath, StringComparer.OrdinalIgnoreCase))
                        {
                            pluginPaths.Add(resolvedPath);
                        }
                    }
                }

                var pluginFinder = new PluginFinder(pluginPaths, logger);

                // Elevated step worker: runs one step over the pipe and exits. Runs before the
                // single-instance guard because the supervising process holds it.
                int elevateStepIndex = -1;
                string? pipeName = null;
                foreach (var arg in e.Args)
                {
                    if (arg.StartsWith("-elevate-step="))
                    {
                        // If the value is not a number, TryParse writes 0 rather than -1, so the
                        // worker branch below still runs with step 0 when a pipe name is present.
                        int.TryParse(arg.Substring("-elevate-step=".Length), out elevateStepIndex);
                    }
                    else if (arg.StartsWith("-pipeName="))
                    {
                        pipeName = arg.Substring("-pipeName=".Length);
                    }
                }

                // Both the step index and the pipe name are needed. With only one of them, startup
                // continues as a normal run.
                if (elevateStepIndex != -1 && !string.IsNullOrEmpty(pipeName))
                {
                    try
                    {
                        logger.Debug($"Running as elevated step worker for step {elevateStepIndex}...");
                        // Clears the WPF synchronization context so the worker's continuations are
                        // not posted back to this UI thread. That thread is blocked in Wait, so
                        // posting there would deadlock.
                        SynchronizationContext.SetSynchronizationContext(null);
                        ElevationWorker.RunElevatedStepWorkerAsync(elevateStepIndex, pipeName!, config, logger).Wait();
                        logger.Debug("Elevated step worker completed execution. Shutting down.");
                        Shutdown(0);
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Elevated step worker failed: {ex.Message}");
                        Shutdown(1);
                    }
                    // The worker always exits here, after either outcome, and never reaches the
                    // guard or the orchestrator.
                    return;
                }

                // Handle elevation requirements
                if (config.RunAsAdmin && !IsAdministrator())
                {
                    // UAC needs an interactive desktop. Without a UI the run exits, and the
                    // message states which of the two reasons applied.
                    if (!showUi)
                    {
                        string msg = !desktopReachable
                            ? "Administrator privileges required. Cannot elevate via UAC in a non-interactive/SSH session."
                            : "Administrator privileges required to run this installer in silent mode.";
                        logger.Error(msg);
                        SessionEnvironment.WriteConsoleError(msg);
                        Shutdown(1);
                        return;
                    }

                    try
                    {
                        logger.Info("Administrator privileges required. Requesting elevation...");
                        // The runas verb needs UseShellExecute and triggers the UAC prompt. The
                        // original arguments are re-quoted using the same rule as the trampoline.
                        var startInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName,
                            UseShellExecute = true,
                            Verb = "runas",
                            Arguments = string.Join(" ", e.Args.Select(a => a.Contains(" ") && !a.StartsWith("\"") ? "\"" + a + "\"" : a))
                        };

                        var proc = System.Diagnostics.Process.Start(startInfo);
                        if (proc != null)
                        {
                            logger.Info("Waiting for elevated process to complete...");
                            // Blocks the UI thread until the elevated copy finishes, then exits
                            // with that copy's exit code so callers see the real result.
                            proc.WaitForExit();
                            Shutdown(proc.ExitCode);
                        }
                        else
                        {
                            logger.Error("Failed to start elevated process.");
                            Shutdown(1);
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        logger.Error($"Elevation request failed: {ex.Message}");
                        // Also reached when the UAC prompt is declined, because Process.Start
                        // throws in that case. The dialog is skipped in silent runs.
                        if (!isSilent)
                        {
                            AlertDialog.Show(LocalizationManager.GetString("App_Error_AdminRequired")!, LocalizationManager.GetString("App_Title_AdminRequired")!, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        Shutdown(1);
                        return;
                    }
                }

                // Single-instance check: only the owning process holds the guard.
                if (!isElevateStep)
                {
                    // The guard is keyed by ProductCode, so different products can run side by
                    // side.
                    _instanceGuard = new SingleInstanceGuard(config.ProductCode);
                    if (!_instanceGuard.IsUniqueInstance)
                    {
                        logger.Warning($"Another instance of Winstaller with ProductCode {config.ProductCode} is already running.");
                        string dupMsg = LocalizationManager.GetString("App_Error_AlreadyRunning") ?? "Another instance of this installer is already running.";

                        if (!isSilent && showUi)
                        {
                            AlertDialog.Show(dupMsg, LocalizationManager.GetString("App_Title_AlreadyRunning") ?? "Installer", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            SessionEnvironment.WriteConsoleError(dupMsg);
                        }

                        // The shared plugin folder belongs to the running instance, so OnExit
                        // must not delete it.
                        _extractedPluginsDir = null;
                        Shutdown(1);
                        return;
                    }
                }

                logger.Info($"Running Winstaller in {(isUninstall ? "Uninstall" : "Install")} mode.");
                logger.Info($"Silent mode: {isSilent}");

                // Target folder resolved from config: system installs use %programfiles%,
                // everything else %localappdata%.
                string installationPath;
                // Uninstall takes Dir exactly as given, typically the absolute path recorded in
                // the manifest. Install builds a path from a template.
                if (isUninstall)
                {
                    installationPath = config.Installation?.Dir ?? string.Empty;
                }
                else
                {
                    // For example, Type "system" with no Dir gives %programfiles%\%appname%. When
                    // Dir is an absolute path, Path.Combine returns Dir unchanged.
                    string installTypeRoot = config.Installation != null && string.Equals(config.Installation.Type, "system", StringComparison.OrdinalIgnoreCase)
                        ? "%programfiles%"
                        : "%localappdata%";
                    string dirTemplate = config.Installation != null && !string.IsNullOrEmpty(config.Installation.Dir)
                        ? config.Installation.Dir!
                        : "%appname%";
                    installationPath = Path.Combine(installTypeRoot, dirTemplate);
                }

                // Read embedded EmbeddedResources dictionary from SFX payload
                byte[]? embeddedResourcesBytes = null;
                if (!string.IsNullOrEmpty(thisExePath))
                {
                    try
                    {
                        // A failure here is only logged. The provider is then built from null
                        // bytes and startup continues.
                        embeddedResourcesBytes = new PayloadExtractor(logger).ReadEmbeddedResources(thisExePath);
                    }
                    catch (Exception ex)
                    {
                        logger.Warning($"Failed to read embedded UI resources: {ex.Message}");
                    }
                }

                // Stored in a field so that OnExit disposes it.
                _resourceProvider = new ResourceProvider(embeddedResourcesBytes);

                var context = new InstallerContext
                {
                    AppName = config.Name,
                    AppVersion = config.Version,
                    Publisher = config.Publisher ?? string.Empty,
                    InstallationPath = installationPath,
                    Data = new Dictionary<string, string>(),
                    IsSilent = isSilent,
                    IsUninstall = isUninstall,
                    ProductCode = config.ProductCode,
                    IconPath = config.Icon,
                    RegisterInRegistry = config.Register
                };
                // Stored as a string flag: helper processes may request elevation only when this
                // run shows UI.
                context.Data[ContextDataKeys.ElevationAllow] = showUi ? "true" : "false";
                // %appname% resolution source: Dir template when configured, else config.Name.
                context.Data[ContextDataKeys.InstallationDir] = (config.Installation != null && !string.IsNullOrEmpty(config.Installation.Dir))
                    ? config.Installation.Dir!
                    : "%appname%";

                // After this, closing windows no longer ends the app; only explicit Shutdown calls
                // do, such as the one the background task makes.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                _fileSystem = new WindowsFileSystem();
                IFileSystem fileSystem = _fileSystem;
                IRegistry registry = new WindowsRegistry();
                IShortcutManager shortcutManager = new WindowsShortcutManager();

                // Path resolution: %appname% is config.Name, normalized.
                var pathResolver = new PathVariableResolver();
                var pathService = new PathService();
                var nameNormalizer = new NameNormalizer();
                // %appname% must be set before the installation path is resolved, because the
                // default template refers to it.
                pathResolver.SetVariable("appname", NameNormalizer.Normalize(config.Name));

                string resolvedInstallationPath = pathResolver.Resolve(installationPath);
                // Set after resolution so that other paths, such as the icon path, can use
                // %installation% with the final value.
                pathResolver.SetVariable("installation", resolvedInstallationPath);
                context.InstallationPath = resolvedInstallationPath;

                if (!string.IsNullOrEmpty(context.IconPath))
                {
                    context.IconPath = pathResolver.Resolve(context.IconPath);
                }

                var copyService = new CopyService(config, fileSystem, logger, pathResolver);
                var uninstallerService = new UninstallerService(fileSystem, registry, shortcutManager, logger);
                var postInstallService = new PostInstallService(
                    config,
                    fileSystem,
                    registry,
                    shortcutManager,
                    logger,
                    new EnvironmentService());
                var localizationService = new LocalizationService();
                // Sets up the static translation entry point with this run's localization service
                // before any step runs.
                TranslationProvider.Initialize(localizationService);
                var updateService = new AutoUpdaterService(registry, logger);
                var pendingUpdateManager = new PendingUpdateManager(logger);
                var installExecutor = new InstallExecutor();
                var installStepService = new InstallStepService();
                var uninstallStepService = new UninstallStepService();
                var licenseStepService = new LicenseStepService();

                // In uninstall mode the manifest beside the exe records where and how the product was installed.
                var recorded = isUninstall ? updateService.ReadManifest(exeDir) : null;
                if (recorded != null)
                {
                    context.InstallationPath = string.IsNullOrEmpty(recorded.InstallationPath) ? exeDir : recorded.InstallationPath;
                    pathResolver.SetVariable("installation", context.InstallationPath);
                    context.Data[ContextDataKeys.InstallationType] = recorded.InstallationType;
                }

                // Create the WPF view and dialog service
                var installerView = new Winstaller.Base.Services.View(showUi);
                var dialogService = new Winstaller.Base.Services.WpfDialogService();

                // A plain lookup by exact type match that returns the instances built above.
                // Derived or unlisted types get null. The same instances are returned on every
                // call, so all steps share state.
                context.ServiceResolver = (type) =>
                {
                    if (type == typeof(InstallerConfig)) return config;
                    if (type == typeof(CopyService)) return copyService;
                    if (type == typeof(UninstallerService)) return uninstallerService;
                    if (type == typeof(PostInstallService)) return postInstallService;
                    if (type == typeof(AutoUpdaterService)) return updateService;
                    if (type == typeof(IPendingUpdateManager) || type == typeof(PendingUpdateManager)) return pendingUpdateManager;
                    if (type == typeof(InstallExecutor)) return installExecutor;
                    if (type == typeof(ILogger)) return logger;
                    if (type == typeof(IFileSystem)) return fileSystem;
                    if (type == typeof(IRegistry)) return registry;
                    if (type == typeof(IShortcutManager)) return shortcutManager;
                    if (type == typeof(ILocalizationService)) return localizationService;
                    if (type == typeof(IDialogService)) return dialogService;
                    if (type == typeof(IView)) return installerView;
                    if (type == typeof(PluginFinder)) return pluginFinder;
                    // Read from the field at call time, so a lookup after OnExit disposed the
                    // provider returns null.
                    if (type == typeof(IResourceProvider)) return _resourceProvider;
                    if (type == typeof(IInstallStep)) return installStepService;
                    if (type == typeof(IUninstallStep)) return uninstallStepService;
                    if (type == typeof(ILicenseStep)) return licenseStepService;
                    if (type == typeof(IPathVariableResolver)) return pathResolver;
                    if (type == typeof(IPathService)) return pathService;
                    if (type == typeof(INameNormalizer)) return nameNormalizer;
                    return null;
                };

                // Resolve steps from config.
                var stepLoader = new StepLoader(logger, pluginFinder);
                // Steps are built with the resolver already attached to the context.
                var stepsList = stepLoader.BuildPipeline(config, context, isUninstall);

                // A null pipeline ends the run with code 1 and no message here.
                if (stepsList == null)
                {
                    Shutdown(1);
                    return;
                }

                StepsList = stepsList;

                // The orchestrator receives the same config, file system, registry, shortcut
                // manager and logger as the services above.
                var orchestrator = new InstallerOrchestrator(
                    config,
                    fileSystem,
                    registry,
                    shortcutManager,
                    logger);

                // Run startup logic
                _ = Task.Run(async () =>
                {
                    bool success;
                    try
                    {
                        if (isUninstall)
                        {
                            success = await orchestrator.UninstallAsync(stepsList, context);
                        }
                        else
                        {
                            success = await orchestrator.InstallAsync(stepsList, context);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the orchestrator counts as failure, so the process
                        // still exits with code 1 instead of hanging.
                        logger.LogException(ex, "Orchestrator execution encountered an error");
                        success = false;
                    }

                    // Marshals back to the UI thread, where the window must be closed and Shutdown
                    // must be called. ForceClose runs first so the main window can close before
                    // the app ends.
                    Dispatcher.Invoke(() =>
                    {
                        if (MainWindow is MainWindow mainWin)
                        {
                            mainWin.ForceClose();
                        }
                        Shutdown(success ? 0 : 1);
                    });
                });
            }
            catch (JsonParseException ex)
            {
                if (!isSilent)
                {
                    AlertDialog.Show(LocalizationManager.GetString("App_Error_ConfigFormat", ex.Message)!, LocalizationManager.GetString("App_Error_Config")!, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Shutdown(1);
            }
            catch (ConfigValidationException ex)
            {
                if (!isSilent)
                {
                    AlertDialog.Show(LocalizationManager.GetString("App_Error_ConfigValidation", ex.Message)!, LocalizationManager.GetString("App_Error_Config")!, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Shutdown(1);
            }
            catch (Exception ex)
            {
                if (!isSilent)
                {
                    AlertDialog.Show(LocalizationManager.GetString("App_Error_StartFailed", ex.Message)!, LocalizationManager.GetString("App_Error")!, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                Shutdown(1);
            }
        }

        /// <summary>
        /// Any failure while checking the token counts as not an administrator, which sends a
        /// RunAsAdmin config into the elevation branch.
        /// </summary>
        private static bool IsAdministrator()
        {
            try
            {
                var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                var principal = new System.Security.Principal.WindowsPrincipal(identity);
                return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs after every Shutdown call, including early ones, so each cleanup step checks for
        /// null first.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            if (_resourceProvider != null)
            {
                _resourceProvider.Dispose();
                _resourceProvider = null;
            }

            if (_instanceGuard != null)
            {
                _instanceGuard.Dispose();
                _instanceGuard = null;
            }

            if (!string.IsNullOrEmpty(_extractedPluginsDir) && Directory.Exists(_extractedPluginsDir))
            {
                try
                {
                    // Removes the folder and everything in it. If that throws, for example because
                    // a file is still locked, deletion is scheduled instead.
                    Directory.Delete(_extractedPluginsDir, true);
                }
                catch
                {
                    (_fileSystem ?? new WindowsFileSystem()).ScheduleDirectoryDeletion(_extractedPluginsDir);
                }
            }

            // Always scheduled rather than deleted now, because this process's own exe is inside
            // that folder.
            if (!string.IsNullOrEmpty(_shadowUpdaterDir) && Directory.Exists(_shadowUpdaterDir))
            {
                (_fileSystem ?? new WindowsFileSystem()).ScheduleDirectoryDeletion(_shadowUpdaterDir);
            }

            // Called last, after this class has released its own resources.
            base.OnExit(e);
        }
    }
}
