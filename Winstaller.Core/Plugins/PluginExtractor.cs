/*
 * Handles the plugin DLLs an installer carries. ExtractPlugins reads the WPLG block from the
 * executable as a zip and flattens its files into a target folder. CleanUpOldPlugins walks
 * temp/winstaller/plugins/<product>/<run> and deletes run folders that are stale or unused.
 * Cleanup never throws: every failure is logged as a warning.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Winstaller.Core.Services;
using Winstaller.Sdk;

namespace Winstaller.Core.Plugins
{
    /// <summary>
    /// Unpacks the plugin DLLs embedded in an installer (WPLG) and sweeps the per-run folders
    /// earlier runs left behind.
    /// </summary>
    public class PluginExtractor
    {
        /// <summary>
        /// Matches folder names ending in an underscore and 32 hex digits, such as a version
        /// followed by a Guid in "N" format.
        /// </summary>
        private static readonly Regex PerRunFolder = new Regex("_[0-9a-fA-F]{32}$");

        private readonly ILogger _logger;

        /// <summary>
        /// Deletes per-run folders (named &lt;version&gt;_&lt;guid&gt;) under
        /// &lt;temp&gt;/winstaller/plugins that are older than a day or no longer in use.
        /// </summary>
        public static void CleanUpOldPlugins(ILogger logger)
        {
            try
            {
                string root = Path.Combine(Path.GetTempPath(), "winstaller", "plugins");
                if (!Directory.Exists(root))
                {
                    return;
                }

                foreach (var productDir in Directory.GetDirectories(root))
                {
                    foreach (var dir in Directory.GetDirectories(productDir))
                    {
                        if (!PerRunFolder.IsMatch(Path.GetFileName(dir)))
                        {
                            continue;
                        }

                        try
                        {
                            // A folder survives only when it is both less than a day old and in
                            // use. One older than a day is deleted even if in use, and a failed
                            // delete is just logged.
                            if (Directory.GetLastWriteTimeUtc(dir) > DateTime.UtcNow.AddDays(-1) && IsInUse(dir))
                            {
                                continue;
                            }

                            Directory.Delete(dir, true);
                            logger.Debug($"Removed old plugin folder: {dir}");
                        }
                        catch (Exception ex)
                        {
                            logger.Warning($"Could not remove old plugin folder '{dir}': {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Warning($"Could not clean up old plugin folders: {ex.Message}");
            }
        }

        public PluginExtractor(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>Unpacks the WPLG block into targetDir; null when there is none.</summary>
        public string? ExtractPlugins(string exePath, string targetDir)
        {
            // The block stream is disposed when extraction ends, after the archive that reads it.
            using (var block = new PayloadExtractor(_logger).OpenBlock(exePath, "WPLG"))
            {
                if (block == null)
                {
                    _logger.Debug("No embedded plugins.");
                    return null;
                }

                Directory.CreateDirectory(targetDir);
                using (var archive = new ZipArchive(block, ZipArchiveMode.Read))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Only the file name is kept, so the archive is flattened. Directory
                        // entries have an empty name and are skipped, and equal names in different
                        // folders overwrite each other.
                        string name = Path.GetFileName(entry.FullName);
                        if (name.Length > 0)
                        {
                            entry.ExtractToFile(Path.Combine(targetDir, name), true);
                        }
                    }

                    // The count covers every archive entry, directory entries included.
                    _logger.Debug($"Extracted {archive.Entries.Count} plugin file(s) to {targetDir}");
                }
            }

            return targetDir;
        }

        /// <summary>True when some file of the folder cannot be opened exclusively.</summary>
        private static bool IsInUse(string dir)
        {
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    // An exclusive open fails with IOException while another handle is open; other
                    // exceptions, such as UnauthorizedAccessException, pass to the caller's
                    // per-folder catch.
                    using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                }
                catch (IOException)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
