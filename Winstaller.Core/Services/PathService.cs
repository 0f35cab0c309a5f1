/*
 * Static path helpers: a test for whether a path lies inside the user's profile or
 * application-data folders, a test for drive or file-system roots, and a byte-count formatter. The
 * profile test normalizes both sides with Normalize, so separator style, relative segments and
 * trailing separators do not change the outcome.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    public class PathService : IPathService
    {
        private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>True when the path lies in the user's profile or application-data folders.</summary>
        public static bool IsUserDirectory(string path)
        {
            string? full = Normalize(path);
            if (full == null) return false;

            var roots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetEnvironmentVariable("LOCALAPPDATA"),
                Environment.GetEnvironmentVariable("APPDATA"),
                Environment.GetEnvironmentVariable("USERPROFILE"),
            };

            foreach (var root in roots.Select(Normalize))
            {
                if (string.IsNullOrEmpty(root)) continue;
                // Matches the root itself or anything below it; appending the separator keeps
                // C:\Users\A from matching C:\Users\AB.
                if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase) ||
                    full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True for a drive or file-system root: "C:\", "D:", "/".</summary>
        public static bool IsRootDirectory(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string p = path.Trim();
            // Matches a drive letter with an optional slash, or a string made only of slashes;
            // "C:\x" does not match.
            return Regex.IsMatch(p, @"^[A-Za-z]:[\\/]?$") || p.All(c => c == '\\' || c == '/');
        }

        /// <summary>1024-based size with up to two decimals: "0 B", "1.5 KB", "12.34 MB".</summary>
        public static string FormatBytes(long bytes)
        {
            double value = bytes;
            int unit = 0;
            // Divides until the value is under 1024 or the unit reaches PB. Example: 1536 gives
            // 1.5 KB, and 12,940,000 gives 12.34 MB; Abs lets negative values scale the same way.
            while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            return value.ToString("0.##", CultureInfo.InvariantCulture) + " " + Units[unit];
        }

        /// <summary>Full path with platform separators and no trailing separator; null when unusable.</summary>
        private static string? Normalize(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                string p = path!.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                // The trailing separator is trimmed so "x\" and "x" compare equal; "/" becomes
                // empty, which IsUserDirectory then skips.
                return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch (Exception)
            {
                // Invalid characters or any other GetFullPath failure make the path count as
                // unusable instead of throwing.
                return null;
            }
        }
    }
}
