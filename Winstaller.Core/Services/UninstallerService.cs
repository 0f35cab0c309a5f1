/*
 * Creates and later removes what an install leaves behind for its own removal. During
 * installation, WriteUninstaller copies the running installer into the installation folder without
 * its payload, WriteManifest saves the record of installed items, and Register writes the Apps and
 * Features entry; the first two record their writes in the given journal. Remove later walks a
 * manifest in a fixed order: files, shortcuts, the registry key, the manifest itself, then folders
 * deepest first. It reports progress as it goes, and a folder whose only remaining files are
 * locked is scheduled for deferred deletion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Models;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// Install side: uninstall.exe (and updater.exe), install-manifest.json and the uninstall
    /// registry entry. Removal side: takes away what a manifest lists.
    /// </summary>
    public class UninstallerService
    {
        public const string UninstallerFileName = "uninstall.exe";
        public const string UpdaterFileName = "updater.exe";
        public const string ManifestFileName = "install-manifest.json";

        private readonly IFileSystem _fileSystem;
        private readonly IRegistry _registry;
        private readonly IShortcutManager _shortcutManager;
        private readonly ILogger _logger;
        private string? _installerPath;

        public UninstallerService(IFileSystem fileSystem, IRegistry registry, IShortcutManager shortcutManager, ILogger logger)
        {
            _fileSystem = fileSystem;
            _registry = registry;
            _shortcutManager = shortcutManager;
            _logger = logger;
        }

        /// <summary>The running installer (or uninstaller).</summary>
        public string InstallerPath
        {
            // A value set by a caller is kept; otherwise the path is read from EnvironmentService
            // on first use and cached.
            get => _installerPath ??= new EnvironmentService().GetInstallerPath();
            set => _installerPath = value;
        }

        /// <summary>
        /// The path is relative to the hive chosen by each registry call, and the product code is
        /// appended as given.
        /// </summary>
        public static string GetUninstallKey(string productCode) =>
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + productCode;

        /// <summary>
        /// Writes uninstall.exe (and updater.exe when an updater is configured): the running
        /// installer without its payload, with the builder's uninstaller signature put back.
        /// </summary>
        public List<string> WriteUninstaller(InstallerConfig config, string installationPath, InstallExecutor journal)
        {
            // uninstall.exe is always written; updater.exe is written only when the config has an
            // Updater section.
            var targets = new List<string> { Path.Combine(installationPath, UninstallerFileName) };
            if (config.Updater != null)
            {
                targets.Add(Path.Combine(installationPath, UpdaterFileName));
            }

            // The blocks are listed once from the running installer. Whether WPLD and WSIG are
            // present decides how each copy below is made.
            var blocks = new PayloadExtractor(_logger).ListBlocks(InstallerPath);
            var payload = blocks.FirstOrDefault(b => b.Tag == "WPLD");
            var signature = blocks.FirstOrDefault(b => b.Tag == "WSIG");

            foreach (var target in targets)
            {
                // The folder is ensured and the write is journaled before the target file is
                // created.
                journal.EnsureDirectory(_fileSystem, installationPath);
                journal.RecordFileWrite(target);
                // FileShare.ReadWrite lets the open succeed even while another handle holds the
                // installer open for writing.
                using (var source = new FileStream(InstallerPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var output = _fileSystem.Create(target))
                {
                    if (payload == null)
                    {
                        // A run from a bare template: nothing to cut.
                        source.CopyTo(output);
                    }
                    else if (signature == null)
                    {
                        // Only the bytes before the payload data are copied, so everything from
                        // the payload to the end of the file is left out.
                        CopyRange(source, output, payload.DataOffset);
                    }
                    else
                    {
                        WriteSigned(source, output, signature);
                    }
                }
                _logger.Info($"Uninstaller written: {target}");
            }

            return targets;
        }

        /// <summary>
        /// The bytes up to the WSIG data, then the WSIG bytes as the certificate table with the
        /// security directory entry pointing at it: the file as the builder's first signing pass
        /// left it.
        /// </summary>
        private void WriteSigned(FileStream source, Stream output, EmbeddedBlock signature)
        {
            // entryOffset is the file position of the 8-byte security directory entry, and it must
            // end at or before the signature data because the copy only runs forward. Example:
            // with entryOffset 400 and a signature at 5000 of length 2000, the method copies bytes
            // 0 to 399, writes the entry (5000, 2000), skips 8 source bytes, copies 4592 bytes up
            // to 5000, then copies the 2000 signature bytes. The output is 7000 bytes long.
            if (!PeHeaderHelper.GetSecurityDirectoryInfo(source, out _, out int entryOffset, out _, out _) ||
                entryOffset + 8 > signature.DataOffset)
            {
                throw new InvalidDataException($"{InstallerPath} has no PE security directory to carry the uninstaller signature.");
            }

            // The header read may leave the stream anywhere, so rewinding makes the copies below
            // start at offset 0.
            source.Seek(0, SeekOrigin.Begin);
            CopyRange(source, output, entryOffset);
            var entry = new byte[8];
            // The entry holds the table's file offset, then its size, each as a 4-byte integer in
            // the machine's byte order.
            BitConverter.GetBytes((int)signature.DataOffset).CopyTo(entry, 0);
            BitConverter.GetBytes((int)signature.DataLength).CopyTo(entry, 4);
            output.Write(entry, 0, 8);
            // Skipping the original 8 entry bytes keeps the source and output positions equal.
            source.Seek(8, SeekOrigin.Current);
            CopyRange(source, output, signature.DataOffset - entryOffset - 8);
            CopyRange(source, output, signature.DataLength);
        }

        private static void CopyRange(Stream source, Stream output, long count)
        {
            var buffer = new byte[81920];
            while (count > 0)
            {
                // Each read asks for no more than the bytes still owed, so nothing past count is
                // consumed. That keeps WriteSigned's successive ranges lined up.
                int read = source.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                // A source that ends early throws instead of leaving a silently truncated file.
                if (read <= 0) throw new EndOfStreamException("The installer ended early.");
                output.Write(buffer, 0, read);
                count -= read;
            }
        }

        /// <summary>Writes install-manifest.json into the manifest's installation folder, listing itself.</summary>
        public string WriteManifest(InstallManifest manifest, InstallExecutor journal)
        {
            string path = Path.Combine(manifest.InstallationPath, ManifestFileName);
            // The manifest lists itself so that Remove deletes it. The case-insensitive check
            // stops a second call from adding it twice.
            if (!manifest.Files.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                manifest.Files.Add(path);
            }

            journal.EnsureDirectory(_fileSystem, manifest.InstallationPath);
            journal.RecordFileWrite(path);
            _fileSystem.WriteAllText(path, JsonHelper.Serialize(manifest));
            _logger.Info($"Manifest written: {path}");
            return path;
        }

        /// <summary>The Apps and Features entry, under HKLM when machine-wide, else HKCU.</summary>
        public void Register(InstallerConfig config, string installationPath, bool machineWide)
        {
            if (string.IsNullOrWhiteSpace(config.ProductCode))
            {
                _logger.Warning("No product code: the uninstall registry entry is not written.");
                return;
            }

            string key = GetUninstallKey(config.ProductCode);
            string uninstaller = Path.Combine(installationPath, UninstallerFileName);
            _registry.SetValue(machineWide, key, "DisplayName", config.Name);
            _registry.SetValue(machineWide, key, "DisplayVersion", config.Version);
            _registry.SetValue(machineWide, key, "Publisher", config.Publisher ?? string.Empty);
            _registry.SetValue(machineWide, key, "InstallLocation", installationPath);
            // Both strings quote the uninstaller path, so a folder name containing spaces still
            // parses as one argument.
            _registry.SetValue(machineWide, key, "UninstallString", $"\"{uninstaller}\" -uninstall");
            _registry.SetValue(machineWide, key, "QuietUninstallString", $"\"{uninstaller}\" -uninstall -silent");
            _registry.SetValue(machineWide, key, "DisplayIcon", uninstaller);
            // The integer value 1 hides the Modify and Repair actions in Apps and Features.
            _registry.SetValue(machineWide, key, "NoModify", 1);
            _registry.SetValue(machineWide, key, "NoRepair", 1);
            _logger.Info($"Registered {(machineWide ? "HKLM" : "HKCU")}\\{key}");
        }

        /// <summary>
        /// Removes what the manifest lists: files, shortcuts, the registry entry, then the listed
        /// folders and the installation folder when empty. Anything not listed stays.
        /// </summary>
        public void Remove(InstallManifest manifest, IProgress<InstallationProgress>? progress, CancellationToken cancellationToken)
        {
            // Every listed item counts as one progress unit, plus one for the registry entry and
            // one for the final report. For example, 10 files, 2 shortcuts and 3 folders give 17
            // units, and the last report reaches exactly 100.
            int total = manifest.Files.Count + manifest.Shortcuts.Count + manifest.Directories.Count + 2;
            int done = 0;
            var lockedFiles = new List<string>();

            void Report(string status, string log)
            {
                done++;
                // Integer division rounds down, so intermediate percentages can lag slightly.
                progress?.Report(new InstallationProgress(done * 100 / total, status, log));
            }

            void RemoveFile(string file)
            {
                // Cancellation is checked before each file, so a cancelled uninstall leaves the
                // remaining files in place.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    if (_fileSystem.FileExists(file)) _fileSystem.DeleteFile(file);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // The running uninstaller on Windows: the folder is deleted once it exits.
                    _logger.Warning($"Cannot delete {file} now: {ex.Message}");
                    // Full paths are stored so the final comparison with the folder listing
                    // matches regardless of how the manifest spelled each path.
                    lockedFiles.Add(Path.GetFullPath(file));
                }
                Report($"Removing {Path.GetFileName(file)}", $"Removed {file}");
            }

            // The manifest goes last, so a retry after a failure still finds it.
            bool IsManifest(string file) => string.Equals(Path.GetFileName(file), ManifestFileName, StringComparison.OrdinalIgnoreCase);
            foreach (var file in manifest.Files.Where(f => !IsManifest(f)))
            {
                RemoveFile(file);
            }

            foreach (var shortcut in manifest.Shortcuts)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A shortcut that is already gone is skipped but still counted.
                if (_fileSystem.FileExists(shortcut)) _shortcutManager.DeleteShortcut(shortcut);
                Report($"Removing {Path.GetFileName(shortcut)}", $"Removed shortcut {shortcut}");
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (manifest.Registered && !string.IsNullOrWhiteSpace(manifest.ProductCode))
            {
                // Only InstallationType "system" selects HKLM; any other value, or none, selects
                // HKCU, matching the machineWide flag passed to Register.
                bool machineWide = string.Equals(manifest.InstallationType, "system", StringComparison.OrdinalIgnoreCase);
                string key = GetUninstallKey(manifest.ProductCode);
                if (_registry.KeyExists(machineWide, key)) _registry.DeleteKey(machineWide, key);
                Report("Removing the registry entry", $"Removed registry entry {key}");
            }
            else
            {
                // Advancing the counter keeps the count aligned with total when there is no
                // registry entry to remove.
                done++;
            }

            foreach (var file in manifest.Files.Where(IsManifest))
            {
                RemoveFile(file);
            }

            string installationPath = Path.GetFullPath(manifest.InstallationPath);
            // Longest paths come first, so nested folders are tried before their parents. For
            // example, C:\App\a\b goes before C:\App\a, which may then be empty.
            var folders = manifest.Directories.Select(Path.GetFullPath)
                .OrderByDescending(d => d.Length)
                .ToList();
            foreach (var folder in folders)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The result is ignored: a folder that is not empty is kept but still counted.
                TryDeleteEmpty(folder);
                Report($"Removing {folder}", $"Removed folder {folder}");
            }

            // Scheduled only when nothing but the locked listed files is left in it.
            if (!TryDeleteEmpty(installationPath) && lockedFiles.Count > 0 &&
                folders.All(f => !f.StartsWith(installationPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !_fileSystem.DirectoryExists(f)) &&
                _fileSystem.EnumerateFiles(installationPath).All(f => lockedFiles.Contains(Path.GetFullPath(f), StringComparer.OrdinalIgnoreCase)))
            {
                // EnumerateFiles sees only files directly in the folder, and every listed
                // subfolder inside it must already be gone before deletion is scheduled.
                _fileSystem.ScheduleDirectoryDeletion(installationPath);
                _logger.Info($"{installationPath} will be deleted once the uninstaller exits.");
            }

            // This last report brings done up to total.
            Report("Uninstall complete", $"Removed {manifest.AppName}");
        }

        /// <summary>Deletes a folder when it is empty; false when it is still there.</summary>
        private bool TryDeleteEmpty(string folder)
        {
            // A folder that no longer exists counts as removed.
            if (!_fileSystem.DirectoryExists(folder)) return true;
            try
            {
                // The deletion is not recursive, so a folder with anything in it throws and is
                // kept.
                _fileSystem.DeleteDirectory(folder, false);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.Debug($"Folder kept: {folder} ({ex.Message})");
                return false;
            }
        }
    }
}
