/*
 * Implements IFileSystem directly on System.IO, with two additions: a free-space query that
 * tolerates paths not yet created, and a deferred folder deletion. Most members pass straight
 * through, so they throw whatever System.IO throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Implementation
{
    /// <summary>IFileSystem over System.IO.</summary>
    public class WindowsFileSystem : IFileSystem
    {
        private const int MoveFileDelayUntilReboot = 0x4;

        /// <summary>
        /// With a null new name and MoveFileDelayUntilReboot, MoveFileEx registers the path for
        /// deletion when Windows next starts.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string? newFileName, int flags);

        public bool FileExists(string path) { return File.Exists(path); }
        public bool DirectoryExists(string path) { return Directory.Exists(path); }
        public void CreateDirectory(string path) { Directory.CreateDirectory(path); }
        public void CopyFile(string source, string destination, bool overwrite) { File.Copy(source, destination, overwrite); }
        public void DeleteFile(string path) { File.Delete(path); }
        public void DeleteDirectory(string path, bool recursive) { Directory.Delete(path, recursive); }
        public Stream OpenRead(string path) { return File.OpenRead(path); }
        public Stream Create(string path) { return File.Create(path); }
        public string ReadAllText(string path) { return File.ReadAllText(path); }
        public void WriteAllText(string path, string text) { File.WriteAllText(path, text); }

        /// <summary>All files below the folder, recursively.</summary>
        public IEnumerable<string> EnumerateFiles(string directory)
        {
            // The enumeration is lazy, so access errors in a subfolder surface while the caller
            // iterates, not here.
            return Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories);
        }

        public long GetAvailableFreeSpace(string path)
        {
            try
            {
                string? dir = Path.GetFullPath(path);
                // Walks up to the nearest existing ancestor so that a folder not yet created can
                // be measured. With only C:\Apps present, C:\Apps\New\Bin resolves to C:\Apps and
                // then to the root of drive C.
                while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    dir = Path.GetDirectoryName(dir);
                }
                // -1 means the space is unknown: no part of the path exists, or an exception
                // occurred.
                if (string.IsNullOrEmpty(dir)) return -1;
                // Mono answers for the root file system whatever path it is given.
                return new DriveInfo(Path.GetPathRoot(dir)).AvailableFreeSpace;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Windows: marks the folder's files and folders (deepest first) for deletion at the next
        /// reboot. Elsewhere nothing holds an open file against deletion, so it is deleted now.
        /// Failures are ignored.
        /// </summary>
        public void ScheduleDirectoryDeletion(string dir)
        {
            try
            {
                if (!Directory.Exists(dir)) return;
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    Directory.Delete(dir, true);
                    return;
                }

                foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // Files are registered first, because a folder can only be removed at reboot
                    // once it is empty. Return values are not checked, so a path that cannot be
                    // registered is passed over.
                    MoveFileEx(file, null, MoveFileDelayUntilReboot);
                }
                // Sorting by path length puts every subfolder before its parent, whose path is
                // always shorter, so each folder is already empty when its turn comes.
                var folders = Directory.GetDirectories(dir, "*", SearchOption.AllDirectories)
                    .OrderByDescending(d => d.Length);
                foreach (var folder in folders)
                {
                    MoveFileEx(folder, null, MoveFileDelayUntilReboot);
                }
                // The root folder goes last, after everything inside it.
                MoveFileEx(dir, null, MoveFileDelayUntilReboot);
            }
            catch (Exception)
            {
            }
        }
    }
}
