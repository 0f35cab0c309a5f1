using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Winstaller.Cli.Validation
{
    /// <summary>
    /// Checks a destination: a path relative to the installation folder that stays inside it.
    /// </summary>
    public static class DestinationValidator
    {
        private static readonly char[] InvalidChars =
            Path.GetInvalidPathChars().Concat(new[] { ':', '*', '?', '"', '<', '>', '|' }).Distinct().ToArray();

        /// <summary>
        /// Adds one message per problem to <paramref name="errors"/>, each starting with
        /// <paramref name="fieldLabel"/>. A "file" destination names a file, so it may not end with
        /// a separator.
        /// </summary>
        public static void Validate(string destination, string fieldLabel, string contentType, List<string> errors)
        {
            bool hasDrive = destination.Length >= 2 && destination[1] == ':' && char.IsLetter(destination[0]);
            if (hasDrive || destination.StartsWith("\\") || destination.StartsWith("/"))
            {
                errors.Add($"{fieldLabel}: '{destination}' is an absolute path; use a path relative to the installation folder.");
            }

            if (destination.Split('\\', '/').Any(segment => segment == ".."))
            {
                errors.Add($"{fieldLabel}: '{destination}' contains '..'; the destination must stay inside the installation folder.");
            }

            // The drive colon was reported above as an absolute path, not again as a character.
            string rest = hasDrive ? destination.Substring(2) : destination;
            var bad = rest.Where(c => InvalidChars.Contains(c)).Distinct().ToList();
            if (bad.Count > 0)
            {
                string shown = string.Join(" ", bad.Select(c => c < ' ' ? $"0x{(int)c:X2}" : c.ToString()));
                errors.Add($"{fieldLabel}: '{destination}' contains invalid path characters: {shown}");
            }

            if (string.Equals(contentType, "file", StringComparison.OrdinalIgnoreCase)
                && (destination.EndsWith("\\") || destination.EndsWith("/")))
            {
                errors.Add($"{fieldLabel}: '{destination}' ends with a separator but must name a file.");
            }
        }
    }
}
