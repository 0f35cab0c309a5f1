/*
 * Collects every problem with one version string into the caller's list instead of stopping at the
 * first one. Only a missing value or more than four parts ends the check early. The caller decides
 * through allowPrerelease whether a "-suffix" is accepted.
 */
using System.Collections.Generic;

namespace Winstaller.Cli.Validation
{
    /// <summary>
    /// Checks a version that goes into the executable's version resource: 1 to 4 numeric parts,
    /// each 0 to 65535, optionally followed by a "-suffix" when pre-releases are allowed.
    /// </summary>
    public static class VersionValidator
    {
        public static void Validate(string version, string fieldLabel, List<string> errors, bool allowPrerelease)
        {
            if (string.IsNullOrWhiteSpace(version))
            {
                errors.Add($"{fieldLabel} is required");
                return;
            }

            string core = version;
            int dash = version.IndexOf('-');
            if (dash >= 0)
            {
                if (!allowPrerelease)
                {
                    errors.Add($"{fieldLabel}: '{version}' has a pre-release suffix, which is not allowed here; use 1 to 4 numbers such as 1.2.3.");
                }
                else if (dash == version.Length - 1)
                {
                    errors.Add($"{fieldLabel}: '{version}' has an empty pre-release suffix.");
                }

                // The split is at the first '-', so "1.2-rc-1" checks "1.2" and treats "rc-1" as
                // the suffix. A rejected suffix still lets the numeric parts be checked.
                core = version.Substring(0, dash);
            }

            string[] parts = core.Split('.');
            if (parts.Length > 4)
            {
                errors.Add($"{fieldLabel}: '{version}' has {parts.Length} parts; at most 4 are allowed (major.minor.build.revision).");
                return;
            }

            foreach (var part in parts)
            {
                // IsDigits rejects empty parts and signs or spaces that int.TryParse would accept,
                // such as "+1" or " 2". A digit string too long for int fails TryParse, and one
                // above 65535 fails the last test; both give the same message.
                if (!IsDigits(part) || !int.TryParse(part, out int n) || n > ushort.MaxValue)
                {
                    errors.Add($"{fieldLabel}: '{version}' part '{part}' must be a number from 0 to 65535.");
                }
            }
        }

        private static bool IsDigits(string s)
        {
            if (s.Length == 0)
            {
                return false;
            }

            foreach (char c in s)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }

            return true;
        }
    }
}
