/*
 * Expands %name% tokens in installer paths. Each name is looked up in the resolver's own
 * variables, then the environment, then "temp", then the known folder aliases or any SpecialFolder
 * member name, and unmatched tokens stay as written. Own variables belong to the instance and are
 * set with SetVariable, so a value such as the installation folder applies only to resolves made
 * after it is set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// Replaces %name% tokens from, in order: own variables, environment variables (any case),
    /// special folders. Unknown tokens stay. Both slash kinds become the platform separator.
    /// </summary>
    public class PathVariableResolver : IPathVariableResolver
    {
        private static readonly Regex Token = new Regex("%([^%]+)%", RegexOptions.Compiled);

        private static readonly Dictionary<string, Environment.SpecialFolder> Aliases =
            new Dictionary<string, Environment.SpecialFolder>(StringComparer.OrdinalIgnoreCase)
            {
                { "programfiles", Environment.SpecialFolder.ProgramFiles },
                { "localappdata", Environment.SpecialFolder.LocalApplicationData },
                { "appdata", Environment.SpecialFolder.ApplicationData },
                { "desktop", Environment.SpecialFolder.DesktopDirectory },
                { "programs", Environment.SpecialFolder.Programs },
                { "startmenu", Environment.SpecialFolder.StartMenu },
            };

        private readonly Dictionary<string, string> _variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetVariable(string name, string value)
        {
            _variables[name] = value;
        }

        public string Resolve(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Example: "%LocalAppData%\%appname%" with appname set to "App" becomes the local
            // app-data folder plus "\App", while "%nosuch%" stays unchanged.
            string resolved = Token.Replace(text, m => Lookup(m.Groups[1].Value) ?? m.Value);
            // Slashes are replaced after expansion, so those inside substituted values are
            // converted too.
            return resolved.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        }

        private string? Lookup(string name)
        {
            if (_variables.TryGetValue(name, out var own)) return own;

            string? env = Environment.GetEnvironmentVariable(name);
            if (env == null)
            {
                // When the exact-name lookup fails, all variables are scanned ignoring case, and
                // the first match is used.
                foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables())
                {
                    if (string.Equals((string)entry.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        env = (string?)entry.Value;
                        break;
                    }
                }
            }
            if (env != null) return env;

            if (string.Equals(name, "temp", StringComparison.OrdinalIgnoreCase))
            {
                return Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }

            // Aliases take precedence; otherwise any SpecialFolder member name works, ignoring
            // case, as in %MyDocuments%. The letter check keeps numeric names like "5" from
            // parsing as enum values.
            if (Aliases.TryGetValue(name, out var folder) ||
                (char.IsLetter(name[0]) && Enum.TryParse(name, true, out folder)))
            {
                string path = Environment.GetFolderPath(folder);
                if (!string.IsNullOrEmpty(path)) return path;
            }
            // A null result makes Resolve keep the original token.
            return null;
        }
    }
}
