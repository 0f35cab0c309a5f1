/*
 * Loads the installer configuration from a UTF-8 JSON file and stops at the first structural
 * problem with a ConfigValidationException naming the field. LoadFromFile deserializes through
 * JsonHelper and treats a null result as an empty file. It then runs Validate, which checks the
 * required names, the installation type, each content item and each step, in index order.
 */
using System;
using System.IO;
using System.Text;
using Winstaller.Core.Services;

namespace Winstaller.Core.Configuration
{
    /// <summary>
    /// Raised when a configuration file is readable JSON but lacks something it needs.
    /// </summary>
    public class ConfigValidationException : Exception
    {
        public ConfigValidationException(string message) : base(message) { }
    }

    /// <summary>
    /// Reads winstaller.json and checks its structure. Sources, destinations and the version are
    /// checked later by the builder.
    /// </summary>
    public static class ConfigLoader
    {
        public static InstallerConfig LoadFromFile(string path)
        {
            string json = File.ReadAllText(path, Encoding.UTF8);
            var config = JsonHelper.Deserialize<InstallerConfig>(json);
            if (config == null)
            {
                throw new ConfigValidationException($"Configuration file '{path}' is empty.");
            }

            Validate(config);
            return config;
        }

        private static void Validate(InstallerConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.Name))
            {
                throw new ConfigValidationException("'name' is required.");
            }

            if (string.IsNullOrWhiteSpace(config.ProductCode))
            {
                throw new ConfigValidationException("'productCode' is required.");
            }

            string? type = config.Installation?.Type;
            // A missing type is allowed; a given one must be "local" or "system" in any letter
            // case.
            if (type != null && !IsOneOf(type, "local", "system"))
            {
                throw new ConfigValidationException($"'installation.type' must be \"local\" or \"system\", not \"{type}\".");
            }

            // A null Content or Steps list counts as zero items, so the loop is skipped.
            for (int i = 0; i < (config.Content?.Count ?? 0); i++)
            {
                var item = config.Content![i];
                // A null entry is reported the same way as a blank source, with its index, for
                // example "content[2].source".
                if (item == null || string.IsNullOrWhiteSpace(item.Source))
                {
                    throw new ConfigValidationException($"'content[{i}].source' is required.");
                }

                // Matched without regard to case, as the builder and the installers do.
                string itemType = item.Type ?? string.Empty;
                // Any "external-" prefix with something after it is accepted, such as
                // "External-Foo", but "external-" alone is not. A null type becomes empty and is
                // rejected.
                bool known = IsOneOf(itemType, "file", "dir", "zip")
                    || (itemType.StartsWith("external-", StringComparison.OrdinalIgnoreCase) && itemType.Length > "external-".Length);
                if (!known)
                {
                    throw new ConfigValidationException($"'content[{i}].type' must be file, dir, zip or external-*, not \"{itemType}\".");
                }
            }

            for (int i = 0; i < (config.Steps?.Count ?? 0); i++)
            {
                if (config.Steps![i] == null || string.IsNullOrWhiteSpace(config.Steps[i].Name))
                {
                    throw new ConfigValidationException($"'steps[{i}].name' is required.");
                }
            }
        }

        private static bool IsOneOf(string value, params string[] allowed)
        {
            foreach (var a in allowed)
            {
                // The comparison is ordinal and ignores case, so "System" and "LOCAL" both pass.
                if (string.Equals(value, a, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
