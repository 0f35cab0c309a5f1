/*
 * Turns an installer configuration into one or two installer executables. It validates sources,
 * destinations, version and plugin DLLs, then takes a base template executable (found on disk or
 * given as a path) and copies it. The copy gets version info and an optional icon, and tagged data
 * blocks are then appended to it. Each block goes at the current end of the file as its data, an
 * 8-byte length and a 4-byte ASCII tag, in the order WCFG, WRES, WPLG, WSIG, WPLD; WRES, WPLG and
 * WSIG are skipped when there is nothing to put in them. With signing configured, the file is
 * signed once mid-way to obtain the uninstaller signature and again after the payload. BuildAsync
 * catches any exception and reports it through BuildResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO.Compression;
using Winstaller.Core.Configuration;
using Winstaller.Core.Services;
using Winstaller.Sdk;

namespace Winstaller.Cli.Services
{
    /// <summary>
    /// Handles building installer projects (.zip archives and executables).
    /// </summary>
    public class BuilderService
    {
        /// <summary>
        /// The configuration is shared by every step and is modified in one place: BuildAsync fills
        /// in a missing Installation section before the configuration is serialized into the
        /// executable.
        /// </summary>
        private readonly InstallerConfig _config;
        private readonly ILogger _logger;
        /// <summary>
        /// Root for resolving relative source, icon, resource, plugin and signing paths, and one of
        /// the two roots searched for base templates.
        /// </summary>
        private readonly string _baseDirectory;

        /// <summary>
        /// A null argument throws ArgumentNullException at once, so the rest of the class never
        /// checks these fields for null.
        /// </summary>
        public BuilderService(InstallerConfig config, ILogger logger, string baseDirectory)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _baseDirectory = baseDirectory ?? throw new ArgumentNullException(nameof(baseDirectory));
        }



        /// <summary>
        /// Builds the installer project to the output directory.
        /// </summary>
        /// <param name="outputDirectory">Directory to output the built installer.</param>
        /// <param name="uiExePath">Optional explicit path to the base UI executable. If null, target is used to auto-locate.</param>
        /// <returns>Build result information.</returns>
        public async Task<BuildResult> BuildAsync(string outputDirectory, string? uiExePath = null)
        {
            // Build failures do not escape this method: validation and generation run inside one
            // try block, and any exception becomes Success = false with its message. Outputs
            // already written stay on disk. For example, with target "both" and no console
            // template, the Windows installer has already been created and listed in
            // InstallerPaths when the build fails.
            _logger.Info($"Starting build process for {_config.Name} v{_config.Version}");

            var result = new BuildResult();

            try
            {
                // Validate all source files
                _logger.Info("Validating source files...");
                // Validation runs in this fixed order and stops at the first validator that
                // throws, so destination errors are not reported while a source file is missing;
                // ValidationPassed then stays false.
                ValidateSourceFiles();
                ValidateDestinations();
                ValidateVersion();
                ValidatePlugins();
                result.ValidationPassed = true;

                // Filling in an empty Installation section changes the shared configuration, so
                // the JSON embedded later always contains this section.
                if (_config.Installation == null)
                {
                    _config.Installation = new InstallationConfig();
                }

                // A null target means "windows", and the comparison ignores case and surrounding
                // whitespace. Only "windows", "console" and "both" select templates; without an
                // explicit template, any other value fails the build.
                string target = (_config.Target ?? "windows").Trim().ToLowerInvariant();
                // The normalized name is the base file name of every output; if it is "setup", the
                // outputs are setup.exe and, with target "both", also setup.console.exe.
                string normalizedName = NameNormalizer.Normalize(_config.Name);

                // The directory is created before any template is looked up, so a failed lookup
                // can still leave it behind, empty.
                Directory.CreateDirectory(outputDirectory);

                // An explicit template bypasses the target entirely, including the unknown-target
                // check: exactly one installer is built under the plain name, and
                // ConsoleInstallerPath stays unset.
                if (uiExePath != null)
                {
                    _logger.Info($"Using explicit base template at: {uiExePath}");
                    var installerPath = Path.Combine(outputDirectory, normalizedName + ".exe");
                    result.InstallerPath = await GenerateInstallerExeAsync(uiExePath, installerPath);
                    result.InstallerPaths.Add(result.InstallerPath);
                    _logger.Info($"Installer created: {result.InstallerPath}");
                }
                else
                {
                    // "windows" builds <name>.exe from the Windows template, "console" builds
                    // <name>.exe from the console template, and "both" builds the Windows
                    // <name>.exe first and then <name>.console.exe, so the two files never
                    // collide.
                    bool buildWindows = target == "windows" || target == "both";
                    bool buildConsole = target == "console" || target == "both";
                    if (!buildWindows && !buildConsole)
                    {
                        var msg = $"Unknown target '{_config.Target}'. Use \"windows\", \"console\" or \"both\".";
                        _logger.Error(msg);
                        throw new BuildException(msg);
                    }

                    if (buildWindows)
                    {
                        // Each template is looked up only when its output is requested, so with
                        // target "console" a missing Windows template does not matter.
                        var winExe = FindWinstallerWindowsExe();
                        if (winExe == null)
                        {
                            var msg = "Base Windows installer template (winstaller-base-windows.exe or winstaller-base.exe) not found. Please ensure that Winstaller is properly installed.";
                            _logger.Error(msg);
                            throw new BuildException(msg);
                        }

                        _logger.Info($"Found Windows base template at: {winExe}");
                        var installerPath = Path.Combine(outputDirectory, normalizedName + ".exe");
                        result.InstallerPath = await GenerateInstallerExeAsync(winExe, installerPath);
                        result.InstallerPaths.Add(result.InstallerPath);
                        _logger.Info($"Windows installer created: {result.InstallerPath}");
                    }

                    if (buildConsole)
                    {
                        var consoleExe = FindWinstallerConsoleExe();
                        if (consoleExe == null)
                        {
                            var msg = "Base Console installer template (winstaller-base-console.exe) not found. Please ensure that Winstaller is properly installed.";
                            _logger.Error(msg);
                            throw new BuildException(msg);
                        }

                        _logger.Info($"Found Console base template at: {consoleExe}");

                        // Only with "both" does the console output get the .console.exe suffix;
                        // with "console" alone it takes the plain name.
                        string consoleExeName = target == "both" ? normalizedName + ".console.exe" : normalizedName + ".exe";
                        var consolePath = Path.Combine(outputDirectory, consoleExeName);
                        var generatedConsolePath = await GenerateInstallerExeAsync(consoleExe, consolePath);

                        result.ConsoleInstallerPath = generatedConsolePath;
                        result.InstallerPaths.Add(generatedConsolePath);

                        // InstallerPath names the primary output: the Windows installer when one
                        // was built, otherwise the console one, so for target "console" it equals
                        // ConsoleInstallerPath.
                        if (string.IsNullOrEmpty(result.InstallerPath))
                        {
                            result.InstallerPath = generatedConsolePath;
                        }
                        _logger.Info($"Console installer created: {generatedConsolePath}");
                    }
                }

                // Success is set only after every requested output has been produced.
                result.Success = true;
                _logger.Info("Build completed successfully");
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Only the outer message is kept in the result; the full exception, with any inner
                // exception from the wrapped embed or signing steps, is handed to LogException.
                result.ErrorMessage = ex.Message;
                _logger.LogException(ex, "Build failed");
            }

            return result;
        }

        /// <summary>
        /// Checks that inputs exist, in this order: at least one step, the icon file if set, then
        /// each content item. A missing step list or icon stops at once. Missing content items are
        /// collected, so that a single exception lists them together. Items whose type starts with
        /// "external-" are skipped because they are not embedded. Types other than file, dir and
        /// zip are not checked here. Type comparisons ignore case.
        /// </summary>
        private void ValidateSourceFiles()
        {
            if (_config.Steps == null || _config.Steps.Count == 0)
            {
                throw new BuildException("No installation steps defined in configuration. Build cannot continue.");
            }

            if (!string.IsNullOrEmpty(_config.Icon))
            {
                var iconPath = ResolveSourcePath(_config.Icon!);
                if (!File.Exists(iconPath))
                {
                    _logger.Error($"Icon file not found: {iconPath}");
                    throw new BuildException($"Missing icon file {iconPath}. Build cannot continue.");
                }
            }

            // Having no content only logs a warning; the payload block is later written as an
            // empty archive.
            if (_config.Content == null || _config.Content.Count == 0)
            {
                _logger.Warning("No content items defined in configuration");
                return;
            }

            var missingItems = new List<MissingSourceItem>();
            foreach (var content in _config.Content)
            {
                if (content.Type.StartsWith("external-", StringComparison.OrdinalIgnoreCase)) continue;

                // Rooted sources are used as given; relative ones are joined to the base directory
                // and made absolute.
                var sourcePath = ResolveSourcePath(content.Source);

                if (content.Type.Equals("file", StringComparison.OrdinalIgnoreCase))
                {
                    if (!File.Exists(sourcePath))
                    {
                        missingItems.Add(new MissingSourceItem
                        {
                            Type = "file",
                            Source = content.Source,
                            ResolvedPath = sourcePath
                        });
                        _logger.Error($"Source file not found: {sourcePath}");
                    }
                }
                else if (content.Type.Equals("dir", StringComparison.OrdinalIgnoreCase))
                {
                    if (!Directory.Exists(sourcePath))
                    {
                        missingItems.Add(new MissingSourceItem
                        {
                            Type = "dir",
                            Source = content.Source,
                            ResolvedPath = sourcePath
                        });
                        _logger.Error($"Source directory not found: {sourcePath}");
                    }
                }
                else if (content.Type.Equals("zip", StringComparison.OrdinalIgnoreCase))
                {
                    // A "zip" item is only checked to exist as a file; its contents are not
                    // opened.
                    if (!File.Exists(sourcePath))
                    {
                        missingItems.Add(new MissingSourceItem
                        {
                            Type = "zip",
                            Source = content.Source,
                            ResolvedPath = sourcePath
                        });
                        _logger.Error($"Source ZIP file not found: {sourcePath}");
                    }
                }
            }

            // The message lists at most five items: 7 missing items give five "  - [type] ..."
            // lines plus "... and 2 more". A relative source is shown as "source -> resolved path"
            // so the author sees where it was looked for; a rooted one shows just the path.
            if (missingItems.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Missing {missingItems.Count} source item(s). Build cannot continue:");
                foreach (var item in missingItems.Take(5))
                {
                    string entry = Path.IsPathRooted(item.Source)
                        ? item.ResolvedPath
                        : $"{item.Source} -> {item.ResolvedPath}";
                    sb.AppendLine($"  - [{item.Type}] {entry}");
                }
                if (missingItems.Count > 5)
                {
                    sb.AppendLine($"  ... and {missingItems.Count - 5} more. See build log for details.");
                }
                throw new BuildException(sb.ToString().TrimEnd());
            }

            _logger.Info($"All {_config.Content.Count} content items validated successfully");
        }

        /// <summary>
        /// Validates all install-location destination paths and collects all errors
        /// into a single <see cref="BuildException"/> so the author sees every problem at once.
        /// </summary>
        private void ValidateDestinations()
        {
            // Returning here also skips the shortcut destination checks below, since they are
            // reached only when content exists.
            if (_config.Content == null || _config.Content.Count == 0)
                return;

            var errors = new List<string>();

            // Each label carries the item's index, so the fourth item reports as
            // "content[3].destination". Items with an empty or whitespace-only destination are not
            // validated.
            for (int i = 0; i < _config.Content.Count; i++)
            {
                var content = _config.Content[i];
                if (!string.IsNullOrWhiteSpace(content.Destination))
                {
                    Winstaller.Cli.Validation.DestinationValidator.Validate(
                        content.Destination!,
                        $"content[{i}].destination",
                        content.Type,
                        errors);
                }
            }

            // Shortcut destinations are validated with the content type "file".
            if (_config.Shortcut?.Desktop != null && !string.IsNullOrWhiteSpace(_config.Shortcut.Desktop.Destination))
            {
                Winstaller.Cli.Validation.DestinationValidator.Validate(
                    _config.Shortcut.Desktop.Destination!,
                    "shortcut.desktop.destination",
                    "file",
                    errors);
            }

            if (_config.Shortcut?.Menu != null && !string.IsNullOrWhiteSpace(_config.Shortcut.Menu.Destination))
            {
                Winstaller.Cli.Validation.DestinationValidator.Validate(
                    _config.Shortcut.Menu.Destination!,
                    "shortcut.menu.destination",
                    "file",
                    errors);
            }

            // Every error is logged on its own and also gathered into one exception message, one "
            // - " line per error.
            if (errors.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Destination validation failed ({errors.Count} error(s)):");
                foreach (var e in errors)
                {
                    _logger.Error(e);
                    sb.AppendLine("  - " + e);
                }
                throw new BuildException(sb.ToString().TrimEnd());
            }
        }

        /// <summary>
        /// Uses the same collect-then-throw pattern as ValidateDestinations, with the fixed label
        /// "version".
        /// </summary>
        private void ValidateVersion()
        {
            var errors = new List<string>();
            Winstaller.Cli.Validation.VersionValidator.Validate(_config.Version, "version", errors, false);

            if (errors.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine($"Version validation failed ({errors.Count} error(s)):");
                foreach (var e in errors)
                {
                    _logger.Error(e);
                    sb.AppendLine("  - " + e);
                }
                throw new BuildException(sb.ToString().TrimEnd());
            }
        }

        /// <summary>
        /// Normalizes a path for use as a ZIP archive entry name:
        /// removes drive colons, leading backslashes, and converts separators to forward slashes.
        /// </summary>
        public static string NormalizeZipEntryName(string path)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(path)) return path;

            string result = path;

            // Only a letter followed by a colon at the very start counts as a drive. Example:
            // "C:\Program Files\App" becomes "C\Program Files\App" here and "C/Program Files/App"
            // after the separator step.
            if (path.Length >= 2 && path[1] == ':' && char.IsLetter(path[0]))
            {
                // Drive letter found — remove the colon
                result = path.Substring(0, 1) + path.Substring(2);
            }

            result = result.Replace("\\", "/");
            // Only one leading slash is removed: "\\server\share" becomes "//server/share" and
            // then "/server/share".
            if (result.StartsWith("/"))
            {
                result = result.Substring(1);
            }
            return result;
        }

        /// <summary>
        /// Entries are stored without compression, and every entry name passes through
        /// NormalizeZipEntryName first. Both streams are disposed when the method returns, so each
        /// entry is finished before the caller creates the next one.
        /// </summary>
        private async Task AddFileToArchiveAsync(ZipArchive archive, string filePath, string entryName)
        {
            var normalized = NormalizeZipEntryName(entryName);
            _logger.Debug($"Adding file: {normalized}");

            var entry = archive.CreateEntry(normalized, CompressionLevel.NoCompression);
            using var entryStream = entry.Open();
            using var fileStream = File.OpenRead(filePath);
            await fileStream.CopyToAsync(entryStream);
        }

        /// <summary>
        /// Every file under the directory, in all subdirectories, becomes an entry named after the
        /// base name plus its relative path with forward slashes. Example: dirPath "C:\src\assets",
        /// file "C:\src\assets\img\logo.png" and base "assets" give "assets/img/logo.png". An empty
        /// directory adds no entry.
        /// </summary>
        private async Task AddDirectoryToArchiveAsync(ZipArchive archive, string dirPath, string baseEntryName)
        {
            var files = Directory.GetFiles(dirPath, "*", SearchOption.AllDirectories);
            _logger.Debug($"Adding directory: {baseEntryName} ({files.Length} files)");

            foreach (var file in files)
            {
                var relativePath = GetRelativePath(dirPath, file);
                var entryName = Path.Combine(baseEntryName, relativePath).Replace("\\", "/");
                await AddFileToArchiveAsync(archive, file, entryName);
            }
        }

        /// <summary>
        /// Used for every configured path: sources, icon, resources, plugins and signing
        /// certificate. It is also passed to SignService as a delegate, so signing resolves paths
        /// against the same base directory.
        /// </summary>
        private string ResolveSourcePath(string source)
        {
            if (Path.IsPathRooted(source))
            {
                return source;
            }

            // Relative to the configuration file base directory
            return Path.GetFullPath(Path.Combine(_baseDirectory, source));
        }

        /// <summary>
        /// The trailing separator added to relativeTo makes the URI treat it as a directory.
        /// Example: relativeTo "C:\data" and path "C:\data\a b\x.txt" give the relative URI
        /// "a%20b/x.txt". Its slashes become separators, and UnescapeDataString then restores "a
        /// b\x.txt".
        /// </summary>
        private static string GetRelativePath(string relativeTo, string path)
        {
            var fromUri = new Uri(Path.GetFullPath(relativeTo).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            var toUri = new Uri(Path.GetFullPath(path));

            return Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Attempts to locate the base executable named <paramref name="exeName"/>. Candidate paths
        /// are checked in priority order; the first one that exists on the filesystem is returned.
        /// </summary>
        /// <param name="exeName">Executable file name to search for (e.g. <c>winstaller-base-windows.exe</c>).</param>
        private string? FindBaseExe(string exeName)
        {
            // Order matters because the first existing file wins. Locations next to the running
            // CLI come first, then paths under the configuration base directory, then build output
            // folders for two target frameworks. Each ".." is collapsed by GetFullPath in the loop
            // below.
            var candidates = new[]
            {
                // 1. Next to the CLI binary (single-file publish / system-wide install)
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exeName),
                // 2. Check inside a "bin" subdirectory next to the CLI binary (matching formal project layout)
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "bin", exeName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Winstaller.Base", exeName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Winstaller.Base.Windows", exeName),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Winstaller.Base.Console", exeName),

                // 3. Relative to the current configuration base directory / CWD
                Path.Combine(_baseDirectory, exeName),
                Path.Combine(_baseDirectory, "bin", exeName),
                Path.Combine(_baseDirectory, "..", "bin", exeName),
                Path.Combine(_baseDirectory, "..", "..", "src", "Installer", "bin", exeName),
                Path.Combine(_baseDirectory, "..", "src", "Installer", "bin", exeName),

                // 4. Check dotnet-style build output dirs in CWD
                Path.Combine(_baseDirectory, "bin", "Release", "net45", exeName),
                Path.Combine(_baseDirectory, "bin", "Debug", "net45", exeName),

                Path.Combine(_baseDirectory, "..", "Winstaller.Base", "bin", "Release", "net45", exeName),
                Path.Combine(_baseDirectory, "..", "Winstaller.Base", "bin", "Debug", "net45", exeName),
                Path.Combine(_baseDirectory, "..", "Winstaller.Base.Windows", "bin", "Release", "net45", exeName),
                Path.Combine(_baseDirectory, "..", "Winstaller.Base.Windows", "bin", "Debug", "net45", exeName),
                Path.Combine(_baseDirectory, "..", "Winstaller.Base.Console", "bin", "Release", "net45", exeName),
                Path.Combine(_baseDirectory, "..", "Winstaller.Base.Console", "bin", "Debug", "net45", exeName),

                // 5. Also check standard build target frameworks
                Path.Combine(_baseDirectory, "bin", "Release", "net8.0-windows", exeName),
                Path.Combine(_baseDirectory, "bin", "Debug", "net8.0-windows", exeName),
                Path.Combine(_baseDirectory, "..", "Winstaller.Base", "bin", "Release", "net8.0-windows", exeName),
                Path.Combine(_baseDirectory, "..", "Winstaller.Base", "bin", "Debug", "net8.0-windows", exeName),
                Path.Combine(_baseDirectory, "..", "Winstaller.Base.Windows", "bin", "Release", "net8.0-windows", exeName),
                Path.Combine(_baseDirectory, "..", "Winstaller.Base.Windows", "bin", "Debug", "net8.0-windows", exeName)
            };

            // A candidate that cannot be turned into a full path is skipped instead of ending the
            // search; null is returned when no candidate exists.
            foreach (var candidate in candidates)
            {
                try
                {
                    var full = Path.GetFullPath(candidate);
                    if (File.Exists(full))
                    {
                        _logger.Debug($"Found {exeName} at: {full}");
                        return full;
                    }
                }
                catch
                {
                    // Invalid path string, ignore
                }
            }

            return null;
        }

        /// <summary>
        /// The whole candidate list is searched for winstaller-base-windows.exe before
        /// winstaller-base.exe is tried. So the specific name anywhere in the list beats the
        /// generic name placed next to the CLI.
        /// </summary>
        private string? FindWinstallerWindowsExe() => FindBaseExe("winstaller-base-windows.exe") ?? FindBaseExe("winstaller-base.exe");

        /// <summary>
        /// The console template has no fallback name.
        /// </summary>
        private string? FindWinstallerConsoleExe() => FindBaseExe("winstaller-base-console.exe");

        /// <summary>
        /// Generates a self-contained Windows executable file with embedded configuration and compressed payloads.
        /// </summary>
        private async Task<string> GenerateInstallerExeAsync(string sourceExePath, string installerPath)
        {

            // Ensure output directory exists
            var outDir = Path.GetDirectoryName(installerPath);
            // A bare file name has no directory part, and then nothing is created.
            if (!string.IsNullOrEmpty(outDir))
            {
                Directory.CreateDirectory(outDir);
            }

            // Copy UI template executable
            File.Copy(sourceExePath, installerPath, true);
            _logger.Debug($"Copied base installer to: {installerPath}");

            // Update version info metadata on the copied executable
            try
            {
                _logger.Debug($"Updating version info metadata for: {installerPath}");
                // Version info and icon are written while the file is still the plain template
                // copy, before any data block is appended. Failures in either step are wrapped in
                // BuildException with the original as inner exception.
                VersionInfoUpdater.UpdateVersionInfo(installerPath, _config);
                _logger.Debug("Version info metadata updated successfully");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to update version info metadata: {ex.Message}");
                throw new BuildException("Failed to update version info metadata of installer executable: " + ex.Message, ex);
            }

            // Apply custom icon if configured
            if (!string.IsNullOrEmpty(_config.Icon))
            {
                try
                {
                    var iconPath = ResolveSourcePath(_config.Icon!);
                    _logger.Debug($"Applying custom icon from: {iconPath}");
                    IconUpdater.ChangeIcon(installerPath, iconPath);
                    _logger.Debug("Custom icon applied successfully");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to apply custom icon: {ex.Message}");
                    throw new BuildException("Failed to apply custom icon to installer executable: " + ex.Message, ex);
                }
            }

            // Embed serialized installer configuration at the end of the file
            await EmbedConfigIntoExeAsync(installerPath);

            // Embed UI resources archive at the end of the file
            await EmbedResourcesIntoExeAsync(installerPath);

            // Embed plugin DLLs as a ZIP archive at the end of the file (WPLG format)
            await EmbedPluginsIntoExeAsync(installerPath);

            // Generate and embed uninstaller signature if signing is configured
            byte[]? uninstallerSig = null;
            // uninstallerSigLen receives the length reported by ExtractUninstallerSignature and is
            // used only for logging; the embed step uses the array length.
            int uninstallerSigLen = 0;
            if (_config.Signing != null && _config.Signing.IsConfigured)
            {
                // This first signing covers the file as it stands after WCFG, WRES and WPLG were
                // appended, and passes no timestamp URL. If extraction returns null, only an error
                // is logged and the build continues without a WSIG block. An exception from
                // signing or extraction stops the build.
                try
                {
                    _logger.Debug("Temporarily signing base installer config-embedded executable to generate uninstaller signature");
                    SignService.SignFile(
                        installerPath,
                        _config.Signing,
                        ResolveSourcePath,
                        null,
                        _config.Name,
                        _logger);

                    uninstallerSig = SignService.ExtractUninstallerSignature(installerPath, out uninstallerSigLen, _logger);
                    if (uninstallerSig != null)
                    {
                        _logger.Debug($"Successfully generated and extracted uninstaller signature. Size: {uninstallerSigLen} bytes");
                    }
                    else
                    {
                        _logger.Error("Failed to extract signature from signed base installer.");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to generate uninstaller signature: {ex.Message}");
                    throw new BuildException($"Failed to generate uninstaller signature: {ex.Message}", ex);
                }
            }

            // An empty array is treated like no signature, so no WSIG block is written.
            if (uninstallerSig != null && uninstallerSig.Length > 0)
            {
                await EmbedUninstallerSignatureIntoExeAsync(installerPath, uninstallerSig);
            }

            // Dynamically package content items and direct-embed payload directly into the EXE on the fly (WPLD format)
            await EmbedPayloadDirectlyIntoExeAsync(installerPath);

            // Sign the generated installer executable (if configured)
            if (_config.Signing != null && _config.Signing.IsConfigured)
            {
                // The length is read from disk after the payload has been appended, so it is the
                // size the second signing would cover.
                var finalInfo = new FileInfo(installerPath);
                // Any file of Int32.MaxValue (2,147,483,647) bytes or larger is refused before
                // signing is tried. Example: 2,147,483,648 bytes reports as 2.00 GB.
                if (finalInfo.Length >= int.MaxValue)
                {
                    // The size is reported in binary gigabytes.
                    double sizeGb = finalInfo.Length / (1024.0 * 1024.0 * 1024.0);
                    string msg = $"Generated installer executable '{Path.GetFileName(installerPath)}' size is {sizeGb:F2} GB, " +
                                 $"which exceeds the 2.0 GB limit supported by Windows Authenticode digital signatures. " +
                                 "Windows CryptoAPI and PE certificate tables cannot sign executables larger than 2.0 GB.\n" +
                                 "Solution: Move large assets to 'external-file' or 'external-zip' in winstaller.json so they remain outside the signed EXE.";
                    _logger.Error(msg);
                    throw new BuildException(msg);
                }

                try
                {
                    string signTarget;
                    // signTarget is used only for the log line, chosen in the order custom
                    // command, thumbprint, PFX path. SignFile itself receives the whole signing
                    // section and the configured timestamp URL.
                    if (!string.IsNullOrEmpty(_config.Signing.SignCommand))
                    {
                        signTarget = $"custom command: {_config.Signing.SignCommand}";
                    }
                    else if (!string.IsNullOrEmpty(_config.Signing.Thumbprint))
                    {
                        signTarget = $"store thumbprint: {_config.Signing.Thumbprint}";
                    }
                    else
                    {
                        signTarget = $"PFX certificate: {ResolveSourcePath(_config.Signing.CertificatePath!)}";
                    }

                    _logger.Info($"Signing generated installer using {signTarget}");

                    SignService.SignFile(
                        installerPath,
                        _config.Signing,
                        ResolveSourcePath,
                        _config.Signing.TimestampUrl,
                        _config.Name,
                        _logger);

                    _logger.Info("Installer executable signed successfully");
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to sign installer executable: {ex.Message}");
                    throw new BuildException($"Failed to sign installer executable: {ex.Message}", ex);
                }
            }

            // Returns the path it was given, so callers can store it directly.
            return installerPath;
        }

        /// <summary>
        /// Appends the serialized installer configuration to the end of the file using the format:
        /// [ Serialized JSON Configuration ][ Length of JSON (8 bytes Int64) ][ "WCFG" Magic Tag (4 bytes) ]
        /// </summary>
        private async Task EmbedConfigIntoExeAsync(string exePath)
        {
            // Writes the JSON as UTF-8, then its byte length as an 8-byte integer in the machine's
            // byte order, then the tag. Example: a 1,200-byte JSON grows the file by 1,212 bytes,
            // and its last 12 bytes hold 1,200 and "WCFG". FileMode.Append positions the stream at
            // the end of the file.
            _logger.Debug($"Embedding configuration into {exePath}");
            try
            {
                // Serialize configuration to JSON
                string jsonConfig = JsonHelper.Serialize(_config);
                byte[] configData = Encoding.UTF8.GetBytes(jsonConfig);
                _logger.Debug($"Configuration size: {configData.Length} bytes");

                // Open the output executable and append the payload at the end
                using (var fs = new FileStream(exePath, FileMode.Append, FileAccess.Write))
                {
                    // Write serialized JSON configuration payload
                    await fs.WriteAsync(configData, 0, configData.Length);

                    // Write 8-byte length of configuration data
                    byte[] lenBytes = BitConverter.GetBytes((long)configData.Length);
                    await fs.WriteAsync(lenBytes, 0, lenBytes.Length);

                    // Write 4-byte magic marker "WCFG"
                    byte[] magic = Encoding.ASCII.GetBytes("WCFG");
                    await fs.WriteAsync(magic, 0, magic.Length);
                }

                _logger.Debug("Configuration embedded successfully");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to embed configuration: {ex.Message}");
                throw new BuildException($"Failed to embed configuration into {exePath}", ex);
            }
        }

        /// <summary>
        /// Builds a ZIP of the declared resources in memory, then appends it with its 8-byte length
        /// and the WRES tag, as the configuration block does. Each dictionary key is used unchanged
        /// as the entry name, and each value is resolved as a source path. Entries are stored
        /// uncompressed.
        /// </summary>
        private async Task EmbedResourcesIntoExeAsync(string exePath)
        {
            _logger.Debug($"Embedding UI resources into {exePath}...");

            // Without declared resources no WRES block is written at all.
            if (_config.Resources == null || _config.Resources.Count == 0)
            {
                _logger.Debug("No UI resources declared to embed");
                return;
            }

            try
            {
                using (var memoryStream = new MemoryStream())
                {
                    // leaveOpen is true so the memory stream outlives the archive. Disposing the
                    // archive writes its central directory, which is why ToArray is called only
                    // after this block closes.
                    using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
                    {
                        foreach (var kvp in _config.Resources)
                        {
                            string logicalName = kvp.Key;
                            string relativeSourcePath = kvp.Value;
                            string resolvedSourcePath = ResolveSourcePath(relativeSourcePath);

                            // A missing resource file only logs a warning and is left out of the
                            // archive, whereas missing content fails validation.
                            if (File.Exists(resolvedSourcePath))
                            {
                                _logger.Debug($"Packaging UI resource: {logicalName} -> {resolvedSourcePath}");

                                var entry = archive.CreateEntry(logicalName, CompressionLevel.NoCompression);
                                using (var entryStream = entry.Open())
                                using (var fileStream = new FileStream(resolvedSourcePath, FileMode.Open, FileAccess.Read))
                                {
                                    await fileStream.CopyToAsync(entryStream);
                                }
                            }
                            else
                            {
                                _logger.Warning($"UI resource file not found: {resolvedSourcePath}");
                            }
                        }
                    }

                    byte[] zipData = memoryStream.ToArray();
                    _logger.Debug($"UI Resources archive size: {zipData.Length} bytes");

                    using (var fs = new FileStream(exePath, FileMode.Append, FileAccess.Write))
                    {
                        await fs.WriteAsync(zipData, 0, zipData.Length);

                        byte[] lenBytes = BitConverter.GetBytes((long)zipData.Length);
                        await fs.WriteAsync(lenBytes, 0, lenBytes.Length);

                        byte[] magic = Encoding.ASCII.GetBytes("WRES");
                        await fs.WriteAsync(magic, 0, magic.Length);
                    }
                }

                _logger.Debug("UI resources embedded successfully");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to embed UI resources: {ex.Message}");
                throw new BuildException($"Failed to embed UI resources into {exePath}", ex);
            }
        }

        /// <summary>
        /// Appends the signature bytes, their 8-byte length and the WSIG tag; it is called only
        /// with a non-empty array.
        /// </summary>
        private async Task EmbedUninstallerSignatureIntoExeAsync(string exePath, byte[] signatureBytes)
        {
            _logger.Debug($"Embedding uninstaller signature into {exePath}");
            try
            {
                using (var fs = new FileStream(exePath, FileMode.Append, FileAccess.Write))
                {
                    await fs.WriteAsync(signatureBytes, 0, signatureBytes.Length);

                    byte[] lenBytes = BitConverter.GetBytes((long)signatureBytes.Length);
                    await fs.WriteAsync(lenBytes, 0, lenBytes.Length);

                    byte[] magic = Encoding.ASCII.GetBytes("WSIG");
                    await fs.WriteAsync(magic, 0, magic.Length);
                }

                _logger.Debug("Uninstaller signature embedded successfully");
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to embed uninstaller signature: {ex.Message}");
                throw new BuildException($"Failed to embed uninstaller signature into {exePath}", ex);
            }
        }

        /// <summary>
        /// Packages content on the fly directly into the end of the EXE, then appends the
        /// payload size and the [WPLD] tag. This avoids creating any loose .dat files.
        /// </summary>
        private async Task EmbedPayloadDirectlyIntoExeAsync(string exePath)
        {
            // Streams the content ZIP straight into the executable, so the payload is never held
            // in memory as the resources archive is. Without content the list is empty, and an
            // empty ZIP plus the WPLD trailer are still written.
            _logger.Debug($"Embedding payload directly into {exePath} on the fly...");
            try
            {
                // Filter out external items because they are not embedded
                List<ContentItem> embeddedItems = _config.Content?.Where(c => !c.Type.StartsWith("external-", StringComparison.OrdinalIgnoreCase)).ToList() ?? new List<ContentItem>();

                // Open the executable for reading and writing
                using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    // 1. Move pointer to end of executable
                    fs.Seek(0, SeekOrigin.End);
                    // startOffset marks where the payload begins; the size written after the
                    // archive is measured from it.
                    long startOffset = fs.Position;

                    // 2. Wrap FileStream in an OffsetStream so ZipArchive thinks it is writing from position 0,
                    // keeping archive entry offsets relative to the start of the payload
                    using (var offsetStream = new OffsetStream(fs, startOffset))
                    {
                        // 3. Create ZipArchive directly on the OffsetStream
                        using (var archive = new ZipArchive(offsetStream, ZipArchiveMode.Create, true))
                        {
                            _logger.Debug($"Packaging {embeddedItems.Count} embedded content items directly to EXE stream");
                            // Entry names use only the last part of each source, after trailing
                            // slashes are trimmed, so "assets/" gives "assets" and not an empty
                            // name. A file item becomes one entry and a directory becomes entries
                            // under its folder name. A zip item is stored as one file entry
                            // without being unpacked.
                            foreach (var content in embeddedItems)
                            {
                                string resolvedSource = ResolveSourcePath(content.Source);
                                if (content.Type.Equals("file", StringComparison.OrdinalIgnoreCase))
                                {
                                    string itemName = Path.GetFileName(content.Source.TrimEnd('\\', '/'));
                                    await AddFileToArchiveAsync(archive, resolvedSource, itemName);
                                }
                                else if (content.Type.Equals("dir", StringComparison.OrdinalIgnoreCase))
                                {
                                    string itemName = Path.GetFileName(content.Source.TrimEnd('\\', '/'));
                                    await AddDirectoryToArchiveAsync(archive, resolvedSource, itemName);
                                }
                                else if (content.Type.Equals("zip", StringComparison.OrdinalIgnoreCase))
                                {
                                    string itemName = Path.GetFileName(content.Source.TrimEnd('\\', '/'));
                                    await AddFileToArchiveAsync(archive, resolvedSource, itemName);
                                }
                            }
                        } // archive.Dispose() flushes central directory bytes into offsetStream
                    }

                    // 4. Calculate total payload size from Position of file stream
                    long endPosition = fs.Position;
                    // Once the archive is disposed, the file position sits at the end of the
                    // central directory. Example: startOffset 5,000,000 and endPosition 9,000,000
                    // give payloadSize 4,000,000, followed by 8 length bytes and "WPLD".
                    long payloadSize = endPosition - startOffset;

                    // 5. Write 8-byte payload size
                    byte[] lenBytes = BitConverter.GetBytes(payloadSize);
                    await fs.WriteAsync(lenBytes, 0, lenBytes.Length);

                    // 6. Write 4-byte magic marker "WPLD"
                    byte[] magic = Encoding.ASCII.GetBytes("WPLD");
                    await fs.WriteAsync(magic, 0, magic.Length);

                    // fs.Length here already includes the 12-byte trailer just written.
                    _logger.Info($"Payload embedded successfully. Total installer size: {fs.Length / 1024.0:F2} KB");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to embed payload directly: {ex.Message}");
                throw new BuildException($"Failed to embed payload directly into {exePath}", ex);
            }
        }

        /// <summary>
        /// Holds one missing content item for the summary message built in ValidateSourceFiles.
        /// </summary>
        private class MissingSourceItem
        {
            public string Type { get; set; } = string.Empty;
            public string Source { get; set; } = string.Empty;
            public string ResolvedPath { get; set; } = string.Empty;
        }

        /// <summary>
        /// Checks plugins in list order and stops at the first problem. Each DLL is loaded into the
        /// running CLI process with Assembly.LoadFrom, after the plugin resolver is set up. It must
        /// not target .NET Core or .NET Standard, and must contain at least one IStep or IScript
        /// implementation found by InterfaceFinder. Each step must declare both a Windows and a
        /// console view, or neither.
        /// </summary>
        private void ValidatePlugins()
        {
            if (_config.Plugins == null || _config.Plugins.Count == 0)
            {
                return;
            }

            _logger.Info($"Validating {_config.Plugins.Count} plugin DLLs...");

            foreach (var pluginSource in _config.Plugins)
            {
                var resolvedPath = ResolveSourcePath(pluginSource);
                if (!File.Exists(resolvedPath))
                {
                    var msg = $"Plugin DLL file not found: {resolvedPath}";
                    _logger.Error(msg);
                    throw new BuildException(msg);
                }

                try
                {
                    Core.Plugins.InterfaceFinder.EnsureAssemblyResolver();
                    var assembly = System.Reflection.Assembly.LoadFrom(resolvedPath);

                    // Without a TargetFrameworkAttribute the framework check is skipped; the check
                    // is a substring match on the framework name.
                    var targetAttr = assembly.GetCustomAttributes(typeof(System.Runtime.Versioning.TargetFrameworkAttribute), false)
                                             .FirstOrDefault() as System.Runtime.Versioning.TargetFrameworkAttribute;

                    if (targetAttr != null)
                    {
                        var fwName = targetAttr.FrameworkName;
                        if (fwName.Contains(".NETCoreApp") || fwName.Contains(".NETStandard"))
                        {
                            var msg = $"Plugin DLL '{resolvedPath}' target framework is '{fwName}', which is incompatible with Winstaller host (.NET Framework 4.5). Please compile the plugin for .NET Framework 4.5.";
                            _logger.Error(msg);
                            throw new BuildException(msg);
                        }
                    }

                    var stepTypes = Core.Plugins.InterfaceFinder.FindImplementations<IStep>(assembly);
                    var scriptTypes = Core.Plugins.InterfaceFinder.FindImplementations<IScript>(assembly);

                    if (stepTypes.Count == 0 && scriptTypes.Count == 0)
                    {
                        var msg = $"Plugin DLL '{resolvedPath}' does not contain any concrete non-abstract implementations of IStep or IScript.";
                        _logger.Error(msg);
                        throw new BuildException(msg);
                    }

                    // A step with neither view passes; only a step with exactly one of the two is
                    // rejected.
                    foreach (var stepType in stepTypes)
                    {
                        var winAttr = StepReader.GetWindowsView(stepType);
                        var conAttr = StepReader.GetConsoleView(stepType);

                        if (winAttr != null && conAttr == null)
                        {
                            var msg = $"Step '{stepType.FullName}' in plugin '{Path.GetFileName(resolvedPath)}' defines [WindowsView] but is missing [ConsoleView]. An interactive step must declare both views.";
                            _logger.Error(msg);
                            throw new BuildException(msg);
                        }
                        else if (winAttr == null && conAttr != null)
                        {
                            var msg = $"Step '{stepType.FullName}' in plugin '{Path.GetFileName(resolvedPath)}' defines [ConsoleView] but is missing [WindowsView]. An interactive step must declare both views.";
                            _logger.Error(msg);
                            throw new BuildException(msg);
                        }
                    }

                    _logger.Info($"Plugin '{Path.GetFileName(resolvedPath)}' validated successfully ({stepTypes.Count} IStep, {scriptTypes.Count} IScript implementation(s) found).");
                }
                catch (BuildException)
                {
                    // BuildExceptions from the checks above pass through unchanged, so their
                    // messages are not wrapped again; any other failure, such as a load error, is
                    // wrapped with the plugin path.
                    throw;
                }
                catch (Exception ex)
                {
                    var msg = $"Failed to validate plugin DLL '{resolvedPath}': {ex.Message}";
                    _logger.Error(msg);
                    throw new BuildException(msg, ex);
                }
            }
        }

        /// <summary>
        /// Appends the plugin DLLs as a ZIP written straight into the file, measured and tagged
        /// WPLG in the same way as the payload block. With no plugins, no WPLG block is written.
        /// Entry names are the DLL file names alone, without folders.
        /// </summary>
        private async Task EmbedPluginsIntoExeAsync(string exePath)
        {
            if (_config.Plugins == null || _config.Plugins.Count == 0)
            {
                return;
            }

            _logger.Debug($"Embedding {_config.Plugins.Count} plugin DLLs into {exePath}...");

            try
            {
                using (var fs = new FileStream(exePath, FileMode.Open, FileAccess.ReadWrite))
                {
                    fs.Seek(0, SeekOrigin.End);
                    long startOffset = fs.Position;

                    using (var offsetStream = new OffsetStream(fs, startOffset))
                    {
                        using (var archive = new ZipArchive(offsetStream, ZipArchiveMode.Create, true))
                        {
                            foreach (var pluginSource in _config.Plugins)
                            {
                                var resolvedSource = ResolveSourcePath(pluginSource);
                                // A path that does not exist is skipped silently; ValidatePlugins
                                // has already required every listed path to exist.
                                if (File.Exists(resolvedSource))
                                {
                                    var entryName = Path.GetFileName(resolvedSource);
                                    await AddFileToArchiveAsync(archive, resolvedSource, entryName);
                                }
                            }
                        }
                    }

                    // Same size computation as the payload block: the archive length is the end
                    // position minus startOffset.
                    long endPosition = fs.Position;
                    long pluginsSize = endPosition - startOffset;

                    byte[] lenBytes = BitConverter.GetBytes(pluginsSize);
                    await fs.WriteAsync(lenBytes, 0, lenBytes.Length);

                    byte[] magic = Encoding.ASCII.GetBytes("WPLG");
                    await fs.WriteAsync(magic, 0, magic.Length);

                    _logger.Debug($"Plugins embedded successfully. Size: {pluginsSize / 1024.0:F2} KB");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to embed plugins: {ex.Message}");
                throw new BuildException($"Failed to embed plugins into {exePath}", ex);
            }
        }

        /// <summary>
        /// Presents the part of an inner stream after a start offset as a stream that begins at
        /// zero. ZipArchive therefore records entry offsets relative to the start of the appended
        /// archive, not the start of the executable. Position, Seek, Length and SetLength translate
        /// between the two views. Read and Write pass straight through, because the inner stream's
        /// own position is already the absolute one. Dispose is not overridden, so disposing the
        /// wrapper leaves the inner FileStream open for the trailer writes.
        /// </summary>
        private class OffsetStream : Stream
        {
            private readonly Stream _innerStream;
            private readonly long _startOffset;

            public OffsetStream(Stream innerStream, long startOffset)
            {
                _innerStream = innerStream ?? throw new ArgumentNullException(nameof(innerStream));
                _startOffset = startOffset;
                // Moving the inner stream to the offset makes the wrapper start at position 0.
                _innerStream.Seek(startOffset, SeekOrigin.Begin);
            }

            public override bool CanRead => _innerStream.CanRead;
            public override bool CanSeek => _innerStream.CanSeek;
            public override bool CanWrite => _innerStream.CanWrite;
            /// <summary>
            /// Example: an inner length of 5,000,100 with a start offset of 5,000,000 reports 100.
            /// </summary>
            public override long Length => _innerStream.Length - _startOffset;

            public override long Position
            {
                get => _innerStream.Position - _startOffset;
                set => _innerStream.Position = value + _startOffset;
            }

            public override void Flush() => _innerStream.Flush();

            public override int Read(byte[] buffer, int offset, int count)
            {
                return _innerStream.Read(buffer, offset, count);
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                // Begin is shifted by the start offset, while Current and End are computed from
                // the inner stream's absolute position and length. The result is converted back,
                // so seeking to Begin 0 returns 0.
                long targetAbsolutePosition = origin switch
                {
                    SeekOrigin.Begin => offset + _startOffset,
                    SeekOrigin.Current => _innerStream.Position + offset,
                    SeekOrigin.End => _innerStream.Length + offset,
                    _ => throw new ArgumentOutOfRangeException(nameof(origin))
                };

                long newAbsolutePosition = _innerStream.Seek(targetAbsolutePosition, SeekOrigin.Begin);
                return newAbsolutePosition - _startOffset;
            }

            public override void SetLength(long value)
            {
                // The value is relative to the wrapper, so SetLength(0) truncates the inner stream
                // back to the start offset.
                _innerStream.SetLength(value + _startOffset);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                _innerStream.Write(buffer, offset, count);
            }
        }
    }
}
