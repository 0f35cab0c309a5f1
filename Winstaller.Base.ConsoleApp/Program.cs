/*
 * Runs the console installer from start to finish and turns the outcome into a process exit code:
 * 0 for success and 1 for any failure. Main wraps Run so that every escaping exception becomes a
 * localized stderr message and code 1, and it always calls OnExit afterwards. Run first picks one
 * configuration source: the config embedded in the exe, then the install manifest in uninstall
 * mode, then a config file. It then sets up logging and plugins and either serves one elevated
 * step over a pipe or builds the context, services and step pipeline for the orchestrator. The
 * static fields carry what Run creates over to OnExit, which releases it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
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

namespace Winstaller.Base.ConsoleApp
{
    /// <summary>
    /// The console installer's start. It follows the window installer's start step by step for
    /// everything that applies to a console; a console never shows UI, so every message goes to
    /// stderr and the steps run through ConsoleView.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Folder of extracted plugins that OnExit deletes. It is set only when extraction returned
        /// a folder that exists, and it is cleared when another instance owns the shared copy.
        /// </summary>
        private static string? _extractedPluginsDir;
        /// <summary>
        /// Kept so that OnExit can schedule deletion through the same file system when deleting the
        /// folder directly throws. It stays null when Run ends before the services are built, and
        /// OnExit then creates a new WindowsFileSystem.
        /// </summary>
        private static IFileSystem? _fileSystem;
        /// <summary>
        /// Held for the whole run and released in OnExit. It is never created when isElevateStep is
        /// true.
        /// </summary>
        private static SingleInstanceGuard? _instanceGuard;
        /// <summary>
        /// Disposed in OnExit. It stays null if Run returns before the embedded resources are read.
        /// </summary>
        private static ResourceProvider? _resourceProvider;

        /// <summary>
        /// Returns Run's code, or 1 when an exception escapes. The two config exception types get
        /// their own messages, and every other exception falls to the generic message.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                return Run(args);
            }
            catch (JsonParseException ex)
            {
                SessionEnvironment.WriteConsoleError(LocalizationManager.GetString("App_Error_ConfigFormat", ex.Message));
                return 1;
            }
            catch (ConfigValidationException ex)
            {
                SessionEnvironment.WriteConsoleError(LocalizationManager.GetString("App_Error_ConfigValidation", ex.Message));
                return 1;
            }
            catch (Exception ex)
            {
                SessionEnvironment.WriteConsoleError(LocalizationManager.GetString("App_Error_StartFailed", ex.Message));
                return 1;
            }
            finally
            {
                // Runs after the early returns inside Run too, because each of them returns
                // through this try.
                OnExit();
            }
        }

        private static int Run(string[] args)
        {
            // Comes first so that every error message below, including those in Main's catch
            // blocks, can be looked up.
            LocalizationManager.Initialize();

            // These flags must match exactly and are case-sensitive, because Contains compares
            // whole strings.
            bool isUninstall = args.Contains("-uninstall");
            bool isExplicitSilent = args.Contains("-silent");
            bool isAutoUpdateInstall = args.Contains("-auto-update-install");
            // An auto-update install is always silent, even without -silent.
            bool isSilent = isExplicitSilent || isAutoUpdateInstall;

            string? cliConfigFile = null;
            string? cliLanguage = null;
            LogLevel cliMinLogs = LogLevel.Info;
            // Reads the flags that carry values. A repeated flag overwrites the earlier one, so
            // "-lang=de -lang=fr" leaves "fr". The -min-logs value is parsed case-insensitively,
            // and an unparsable value keeps Info.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-config="))
                {
                    cliConfigFile = args[i].Substring("-config=".Length);
                }
                else if (args[i].StartsWith("-lang="))
                {
                    cliLanguage = args[i].Substring("-lang=".Length);
                }
                else if (args[i].StartsWith("-min-logs=") &&
                         Enum.TryParse<LogLevel>(args[i].Substring("-min-logs=".Length), true, out var parsedMinLogs))
                {
                    cliMinLogs = parsedMinLogs;
                }
            }

            // The language is set from the command line alone before any config is known, so early
            // errors are localized. It is set again once the config's allowed languages are known.
            LanguageManager.ConfigureLanguage(cliLanguage);

            // Under Mono the process's main module is the runtime, so the entry assembly names the
            // installer.
            string thisExePath = Assembly.GetEntryAssembly()?.Location ?? string.Empty;
            // Falls back to the application base directory when GetDirectoryName returns null.
            string exeDir = Path.GetDirectoryName(thisExePath) ?? AppDomain.CurrentDomain.BaseDirectory;

            // Buffers log entries because the file logger's name depends on config.Name, which is
            // not known yet. The entries are replayed into the file logger once it exists.
            ILogger preSessionLogger = new InMemoryLogger { MinLogLevel = cliMinLogs };

            string? configSource = null;
            InstallerConfig? config = null;

            // 1. The embedded config wins.
            if (!string.IsNullOrEmpty(thisExePath))
            {
                // Skipped when the entry assembly location is empty. In that case no embedded
                // config and no embedded plugins are read.
                configSource = new PayloadExtractor(preSessionLogger).ReadEmbeddedConfig(thisExePath);
            }

            if (!string.IsNullOrEmpty(configSource))
            {
                try
                {
                    // A null result is turned into an exception so it reports through the same
                    // message. A broken embedded config is fatal and never falls back to a file.
                    config = JsonHelper.Deserialize<InstallerConfig>(configSource!)
                             ?? throw new Exception("Failed to deserialize embedded configuration");
                }
                catch (Exception ex)
                {
                    SessionEnvironment.WriteConsoleError(LocalizationManager.GetString("App_Error_EmbeddedConfig", ex.Message));
                    return 1;
                }
            }

            // 2. Uninstall mode: the install manifest beside the exe.
            var manifestPath = Path.Combine(exeDir, UninstallerService.ManifestFileName);
            // The manifest is read only when no embedded config exists, -uninstall was passed and
            // the file exists. A mode detected later cannot lead back here.
            if (config == null && isUninstall && File.Exists(manifestPath))
            {
                try
                {
                    var manifest = JsonHelper.Deserialize<InstallManifest>(File.ReadAllText(manifestPath, System.Text.Encoding.UTF8))
                                   ?? throw new Exception("Manifest is empty or invalid.");

                    // A user-profile path maps to the "local" type and any other path maps to
                    // "system". Only the fields the manifest records are filled in.
                    bool isManifestUserDir = PathService.IsUserDirectory(manifest.InstallationPath);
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
                    SessionEnvironment.WriteConsoleError(LocalizationManager.GetString("App_Error_ManifestRead", ex.Message));
                    return 1;
                }
            }

            // 3. The -config= file, else config.json beside the exe.
            if (config == null)
            {
                // Without -config=, config.json next to the exe is used.
                if (string.IsNullOrEmpty(cliConfigFile))
                {
                    cliConfigFile = Path.Combine(exeDir, "config.json");
                }

                // A missing config file ends the run with the path in the message.
                if (!File.Exists(cliConfigFile))
                {
                    SessionEnvironment.WriteConsoleError(LocalizationManager.GetString("Message_ConfigNotFound", cliConfigFile!));
                    return 1;
                }

                try
                {
                    config = ConfigLoader.LoadFromFile(cliConfigFile!);
                }
                catch (Exception ex)
                {
                    SessionEnvironment.WriteConsoleError(LocalizationManager.GetString("App_Error_ConfigRead", ex.Message));
                    return 1;
                }
            }

            // Second pass: the command-line language is now checked against the config's allowed
            // list.
            LanguageManager.ConfigureLanguage(cliLanguage, config.AllowedLanguages);

            // Detection can only switch uninstall on. It never turns off an explicit -uninstall.
            var detectedMode = new AppModeDetector(new WindowsRegistry()).DetectMode(thisExePath, config, args);
            if (detectedMode == AppMode.Uninstall)
            {
                isUninstall = true;
            }

            if (config.Translations != null)
            {
                LocalizationManager.RegisterCustomTranslations(config.Translations);
            }

            // Either an elevated worker or an auto-update install counts here. Both get a per-run
            // plugin folder, skip the single-instance guard and pass this flag to the file logger.
            bool isElevateStep = args.Any(arg => arg.StartsWith("-elevate-step=")) || isAutoUpdateInstall;

            // The log file is named after the normalized app name. The buffered entries, including
            // those from reading the embedded config, are replayed into it below.
            ILogger logger = new FileLogger(NameNormalizer.Normalize(config.Name), cliMinLogs, isElevateStep);
            if (preSessionLogger is InMemoryLogger buffered)
            {
                buffered.Replay(logger);
            }

            // Old plugin copies are cleaned up before a new one is extracted.
            PluginExtractor.CleanUpOldPlugins(logger);

            var pluginPaths = new List<string>();
            if (!string.IsNullOrEmpty(thisExePath))
            {
                // The shared folder is keyed by normalized product code and version, for example
                // temp\winstaller\plugins\<code>\<version>, so runs of the same release reuse it.
                string stablePluginsDir = Path.Combine(Path.GetTempPath(), "winstaller", "plugins", NameNormalizer.Normalize(config.ProductCode), NameNormalizer.Normalize(config.Version));
                // Elevated workers and RunAsAdmin runs load only their own per-run copy.
                string pluginsDir = isElevateStep || config.RunAsAdmin
                    ? stablePluginsDir + "_" + Guid.NewGuid().ToString("N")
                    : stablePluginsDir;

                // The returned folder is recorded for deletion at exit, whether it is the shared
                // one or the per-run one.
                var extractedDir = new PluginExtractor(logger).ExtractPlugins(thisExePath, pluginsDir);
                if (!string.IsNullOrEmpty(extractedDir) && Directory.Exists(extractedDir))
                {
                    _extractedPluginsDir = extractedDir;
                    // Only DLLs at the top level of the folder are loaded.
                    pluginPaths.AddRange(Directory.GetFiles(extractedDir, "*.dll"));
                }
            }

            if (config.Plugins != null)
            {
                // Relative plugin paths are resolved against the config file's folder, or against
                // the exe folder when no file path is set. For example, "plugins\a.dll" with
                // C:\x\config.json becomes C:\x\plugins\a.dll.
                string basePath = string.IsNullOrEmpty(cliConfigFile) ? exeDir : (Path.GetDirectoryName(Path.GetFullPath(cliConfigFile)) ?? exeDir);
                foreach (var pluginPath in config.Plugins)
                {
                    string resolvedPath = Path.IsPathRooted(pluginPath)
                        ? pluginPath
                        : Path.GetFullPath(Path.Combine(basePath, pluginPath));

                    // Missing files are skipped silently. Duplicates are compared
                    // case-insensitively, and embedded DLLs were added first.
                    if (File.Exists(resolvedPath) && !pluginPaths.Contains(resolvedPath, StringComparer.OrdinalIgnoreCase))
                    {
                        pluginPaths.Add(resolvedPath);
                    }
                }
            }

            var pluginFinder = new PluginFinder(pluginPaths, logger);

            // Elevated step worker: runs one step over the pipe and exits.
            int elevateStepIndex = -1;
            string? pipeName = null;
            foreach (var arg in args)
            {
                if (arg.StartsWith("-elevate-step="))
                {
                    // Reads the index of the step to run elevated. The value stays -1 only when
                    // the flag is absent.
                    int.TryParse(arg.Substring("-elevate-step=".Length), out elevateStepIndex);
                }
                else if (arg.StartsWith("-pipeName="))
                {
                    pipeName = arg.Substring("-pipeName=".Length);
                }
            }

            // Worker mode needs both the step index and the pipe name. It runs before the admin
            // check and the instance guard, and it never builds the pipeline. Because Wait wraps
            // failures in an AggregateException, the logged message is the wrapper's message.
            if (elevateStepIndex != -1 && !string.IsNullOrEmpty(pipeName))
            {
                try
                {
                    logger.Debug($"Running as elevated step worker for step {elevateStepIndex}...");
                    ElevationWorker.RunElevatedStepWorkerAsync(elevateStepIndex, pipeName!, config, logger).Wait();
                    logger.Debug("Elevated step worker completed execution. Shutting down.");
                    return 0;
                }
                catch (Exception ex)
                {
                    logger.Error($"Elevated step worker failed: {ex.Message}");
                    return 1;
                }
            }

            // A console cannot raise the elevation prompt the window installer shows.
            if (config.RunAsAdmin && !new EnvironmentService().IsAdministrator())
            {
                // The message depends on whether the session can reach the desktop.
                string msg = !SessionEnvironment.CanInteractWithDesktop()
                    ? "Administrator privileges required. Cannot elevate via UAC in a non-interactive/SSH session."
                    : "Administrator privileges required to run this installer in silent mode.";
                logger.Error(msg);
                SessionEnvironment.WriteConsoleError(msg);
                return 1;
            }

            // Elevated runs and auto-update installs skip the guard.
            if (!isElevateStep)
            {
                _instanceGuard = new SingleInstanceGuard(config.ProductCode);
                if (!_instanceGuard.IsUniqueInstance)
                {
                    logger.Warning($"Another instance of Winstaller with ProductCode {config.ProductCode} is already running.");
                    SessionEnvironment.WriteConsoleError(LocalizationManager.GetString("App_Error_AlreadyRunning") ?? "Another instance of this installer is already running.");
                    // The shared plugin folder belongs to the running instance.
                    _extractedPluginsDir = null;
                    return 1;
                }
            }

            logger.Info($"Running Winstaller in {(isUninstall ? "Uninstall" : "Install")} mode.");
            logger.Info($"Silent mode: {isSilent}");

            string installationPath;
            // Uninstall uses the recorded folder as it is. Install builds a template from the type
            // and folder, for example type "system" with no Dir gives "%programfiles%\%appname%".
            if (isUninstall)
            {
                installationPath = config.Installation?.Dir ?? string.Empty;
            }
            else
            {
                string installTypeRoot = config.Installation != null && string.Equals(config.Installation.Type, "system", StringComparison.OrdinalIgnoreCase)
                    ? "%programfiles%"
                    : "%localappdata%";
                string dirTemplate = config.Installation != null && !string.IsNullOrEmpty(config.Installation.Dir)
                    ? config.Installation.Dir!
                    : "%appname%";
                installationPath = Path.Combine(installTypeRoot, dirTemplate);
            }

            byte[]? embeddedResourcesBytes = null;
            if (!string.IsNullOrEmpty(thisExePath))
            {
                try
                {
                    // Embedded UI resources are optional: a read failure only logs a warning, and
                    // the provider is built with null.
                    embeddedResourcesBytes = new PayloadExtractor(logger).ReadEmbeddedResources(thisExePath);
                }
                catch (Exception ex)
                {
                    logger.Warning($"Failed to read embedded UI resources: {ex.Message}");
                }
            }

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
            // The window installer allows elevation only when it shows UI; a console never does.
            context.Data[ContextDataKeys.ElevationAllow] = "false";
            // Stores the unresolved folder template so that the install-type step can place it
            // under either root later.
            context.Data[ContextDataKeys.InstallationDir] = (config.Installation != null && !string.IsNullOrEmpty(config.Installation.Dir))
                ? config.Installation.Dir!
                : "%appname%";

            _fileSystem = new WindowsFileSystem();
            IFileSystem fileSystem = _fileSystem;
            IRegistry registry = new WindowsRegistry();
            IShortcutManager shortcutManager = new WindowsShortcutManager();

            var pathResolver = new PathVariableResolver();
            var pathService = new PathService();
            var nameNormalizer = new NameNormalizer();
            // "appname" must be set before the first Resolve, or the %appname% in the template has
            // no value.
            pathResolver.SetVariable("appname", NameNormalizer.Normalize(config.Name));

            string resolvedInstallationPath = pathResolver.Resolve(installationPath);
            // "installation" gets the resolved path for later paths to use. Uninstall mode
            // overwrites it below with the recorded path.
            pathResolver.SetVariable("installation", resolvedInstallationPath);
            context.InstallationPath = resolvedInstallationPath;

            if (!string.IsNullOrEmpty(context.IconPath))
            {
                // The icon path is resolved with the same variables as the install path.
                context.IconPath = pathResolver.Resolve(context.IconPath!);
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
            TranslationProvider.Initialize(localizationService);
            var updateService = new AutoUpdaterService(registry, logger);
            var pendingUpdateManager = new PendingUpdateManager(logger);
            var installExecutor = new InstallExecutor();
            var installStepService = new InstallStepService();
            var uninstallStepService = new UninstallStepService();
            var licenseStepService = new LicenseStepService();

            // In uninstall mode the manifest beside the exe records where and how the product was installed.
            var recorded = isUninstall ? updateService.ReadManifest(exeDir) : null;
            // A recorded path overrides the config's path, and an empty recorded path falls back
            // to the exe folder. The recorded type also becomes the install-type step's default.
            if (recorded != null)
            {
                context.InstallationPath = string.IsNullOrEmpty(recorded.InstallationPath) ? exeDir : recorded.InstallationPath;
                pathResolver.SetVariable("installation", context.InstallationPath);
                context.Data[ContextDataKeys.InstallationType] = recorded.InstallationType;
            }

            var installerView = new ConsoleView(isSilent);
            var dialogService = new ConsoleDialogService(isSilent);

            // Maps a requested type to a single instance by exact type match. Any other type,
            // including a base type not listed, gets null. PendingUpdateManager answers under both
            // its interface and its class.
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
                if (type == typeof(IResourceProvider)) return _resourceProvider;
                if (type == typeof(IInstallStep)) return installStepService;
                if (type == typeof(IUninstallStep)) return uninstallStepService;
                if (type == typeof(ILicenseStep)) return licenseStepService;
                if (type == typeof(IPathVariableResolver)) return pathResolver;
                if (type == typeof(IPathService)) return pathService;
                if (type == typeof(INameNormalizer)) return nameNormalizer;
                return null;
            };

            // A null pipeline ends the run with 1 without printing anything here.
            var stepsList = new StepLoader(logger, pluginFinder).BuildPipeline(config, context, isUninstall);
            if (stepsList == null)
            {
                return 1;
            }

            var orchestrator = new InstallerOrchestrator(config, fileSystem, registry, shortcutManager, logger);

            bool success;
            try
            {
                // Blocks on the async run. GetResult rethrows the original exception rather than
                // an AggregateException, and any exception counts as a failure.
                success = isUninstall
                    ? orchestrator.UninstallAsync(stepsList, context).GetAwaiter().GetResult()
                    : orchestrator.InstallAsync(stepsList, context).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                logger.LogException(ex, "Orchestrator execution encountered an error");
                success = false;
            }

            return success ? 0 : 1;
        }

        /// <summary>What the window installer does on exit.</summary>
        private static void OnExit()
        {
            // Runs even when Run failed early; the null checks cover fields that were never set.
            // Resources and the instance guard are released first, and then the plugin folder is
            // removed.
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
                    // Deletes recursively. If that throws, deletion is scheduled through the file
                    // system instead.
                    Directory.Delete(_extractedPluginsDir, true);
                }
                catch
                {
                    (_fileSystem ?? new WindowsFileSystem()).ScheduleDirectoryDeletion(_extractedPluginsDir!);
                }
            }
        }
    }
}
