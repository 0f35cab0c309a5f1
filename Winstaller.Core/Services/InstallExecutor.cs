/*
 * Records each change an install makes so it can be undone. Callers call RecordFileWrite before
 * writing a file, and EnsureDirectory or RecordDirectoryCreated for folders. Commit or
 * ExecuteRollbackAsync then ends the run, and either one empties the journal so the same instance
 * can record a later run. Every access to the lists goes through _lock. Backups are copied into a
 * temp folder that is created at the first backup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>Journal of what an install or update changed, so a failed run can be put back.</summary>
    public class InstallExecutor
    {
        private readonly object _lock = new object();
        private readonly List<string> _newFiles = new List<string>();
        /// <summary>
        /// Key: the original full path, compared without case. Value: the path of its backup copy.
        /// </summary>
        private readonly Dictionary<string, string> _backups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _createdDirectories = new List<string>();
        /// <summary>
        /// Null until the first backup; DeleteBackups resets it, so the next run gets a fresh
        /// folder.
        /// </summary>
        private string? _backupDir;

        /// <summary>Folders created since the last Commit, in creation order.</summary>
        public IReadOnlyList<string> CreatedDirectories
        {
            // Returns a copy, so a caller can enumerate it while other threads keep recording.
            get { lock (_lock) { return _createdDirectories.ToList(); } }
        }

        /// <summary>Call before a file is written: an existing file is backed up, a new one remembered.</summary>
        public void RecordFileWrite(string path)
        {
            // Normalised first, so a relative path and an absolute path to the same file count as
            // one entry.
            path = Path.GetFullPath(path);
            lock (_lock)
            {
                // Only the first write counts: a later one (a retry) must not back up our own output.
                if (_backups.ContainsKey(path) || _newFiles.Contains(path, StringComparer.OrdinalIgnoreCase)) return;

                if (File.Exists(path))
                {
                    _backupDir ??= Path.Combine(Path.GetTempPath(), "winstaller", "backup", Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(_backupDir);
                    // Backups are named by count: "0", then "1". The names cannot clash, because
                    // the folder and the dictionary are always reset together.
                    string backup = Path.Combine(_backupDir, _backups.Count.ToString());
                    File.Copy(path, backup, true);
                    _backups[path] = backup;
                }
                else
                {
                    _newFiles.Add(path);
                }
            }
        }

        public void RecordDirectoryCreated(string path)
        {
            path = Path.GetFullPath(path);
            lock (_lock)
            {
                if (!_createdDirectories.Contains(path, StringComparer.OrdinalIgnoreCase)) _createdDirectories.Add(path);
            }
        }

        /// <summary>Creates a folder and its missing parents through fileSystem, recording each one created.</summary>
        public void EnsureDirectory(IFileSystem fileSystem, string directory)
        {
            var missing = new Stack<string>();
            string? dir = Path.GetFullPath(directory);
            // Walks up to the first folder that exists. If C:\A exists and the target is C:\A\B\C,
            // this pushes C:\A\B\C and then C:\A\B. The walk ends at a root, whose parent is null.
            while (!string.IsNullOrEmpty(dir) && !fileSystem.DirectoryExists(dir!))
            {
                missing.Push(dir!);
                dir = Path.GetDirectoryName(dir!);
            }

            while (missing.Count > 0)
            {
                string created = missing.Pop();
                fileSystem.CreateDirectory(created);
                // Only folders this call created are recorded, so a rollback never removes a
                // folder that was already there.
                RecordDirectoryCreated(created);
            }
        }

        /// <summary>Success: the backups are dropped and the journal cleared.</summary>
        public void Commit()
        {
            lock (_lock)
            {
                DeleteBackups();
                Clear();
            }
        }

        /// <summary>Failure: new files and folders are removed, backed-up files restored.</summary>
        public Task ExecuteRollbackAsync(IInstallerContext context)
        {
            // A null context gives no logger; the rollback still runs, just without log lines.
            var logger = context?.GetService<ILogger>();
            return Task.Run(() =>
            {
                // The lock is held for the whole rollback, so any concurrent recording waits until
                // the journal has been cleared.
                lock (_lock)
                {
                    // New files are deleted first, so that the created folders can be empty by the
                    // time they are checked.
                    foreach (var file in _newFiles)
                    {
                        Try(logger, "delete " + file, () => { if (File.Exists(file)) File.Delete(file); });
                    }

                    foreach (var pair in _backups)
                    {
                        Try(logger, "restore " + pair.Key, () =>
                        {
                            // Re-creates the parent folder in case it has been removed, so the
                            // copy has a place to land.
                            Directory.CreateDirectory(Path.GetDirectoryName(pair.Key)!);
                            File.Copy(pair.Value, pair.Key, true);
                        });
                    }

                    // Deepest first, and only when empty: anything else put there stays.
                    foreach (var dir in _createdDirectories.OrderByDescending(d => d.Length))
                    {
                        // A path is always longer than its parent's path, so sorting by length
                        // puts each child ahead of its parent.
                        Try(logger, "remove folder " + dir, () =>
                        {
                            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir);
                        });
                    }

                    // These counts are what was attempted; Try swallows failures, so a failed
                    // delete or restore is still counted.
                    logger?.Info($"Rollback done: {_newFiles.Count} new file(s) removed, {_backups.Count} file(s) restored.");
                    DeleteBackups();
                    Clear();
                }
            });
        }

        /// <summary>
        /// Turns each failure into a warning, so one file that is locked doesn't stop the rest of
        /// the rollback.
        /// </summary>
        private static void Try(ILogger? logger, string what, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                logger?.Warning($"Rollback could not {what}: {ex.Message}");
            }
        }

        private void DeleteBackups()
        {
            if (_backupDir != null && Directory.Exists(_backupDir))
            {
                // A failed delete is ignored and the backup folder stays in temp.
                try { Directory.Delete(_backupDir, true); } catch { }
            }
            // Cleared even if the delete failed, so the next run never reuses this folder.
            _backupDir = null;
        }

        private void Clear()
        {
            _newFiles.Clear();
            _backups.Clear();
            _createdDirectories.Clear();
        }
    }
}
