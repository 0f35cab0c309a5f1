/*
 * Resolves text keys through a fixed chain: custom translations for CurrentLanguage, then custom
 * English, then the English table embedded in the assembly, and finally the key itself. The result
 * is then formatted with any arguments. Both tables are static and guarded by one lock. GetString
 * loads the embedded table lazily, once. RegisterCustomTranslations merges into the custom tables,
 * so later calls override earlier values key by key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// Localized texts: config translations for the current language, then the config's English
    /// ones, then the built-in English table (Resources/strings.en.json), then the key itself.
    /// </summary>
    public static class LocalizationManager
    {
        private const string EnglishResource = "Winstaller.Core.Resources.strings.en.json";
        private static readonly object Sync = new object();
        private static Dictionary<string, string>? _builtInEnglish;
        private static readonly Dictionary<string, Dictionary<string, string>> Custom =
            new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Two-letter code of the language in use; set by LanguageManager.</summary>
        internal static string CurrentLanguage { get; set; } = "en";

        public static void Initialize()
        {
            lock (Sync)
            {
                // The table is loaded only once; a missing or unparsable-to-null resource still
                // leaves an empty table, so later lookups never meet a null table.
                if (_builtInEnglish != null) return;
                var table = new Dictionary<string, string>(StringComparer.Ordinal);
                using (var stream = typeof(LocalizationManager).Assembly.GetManifestResourceStream(EnglishResource))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            var parsed = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                            // Keys in the built-in table are matched case-sensitively, unlike the
                            // language codes in Custom.
                            if (parsed != null) table = new Dictionary<string, string>(parsed, StringComparer.Ordinal);
                        }
                    }
                }
                _builtInEnglish = table;
            }
        }

        public static string GetString(string key, params object[] args)
        {
            if (key == null) return key!;
            Initialize();

            string? text;
            lock (Sync)
            {
                // Example: with CurrentLanguage "de" and a key found only in the built-in table,
                // both custom lookups fail and the embedded English text is used.
                if (!TryCustom(CurrentLanguage, key, out text) &&
                    !TryCustom("en", key, out text) &&
                    !_builtInEnglish!.TryGetValue(key, out text))
                {
                    text = key;
                }
            }

            if (args == null || args.Length == 0) return text!;
            try
            {
                // Text with a placeholder that string.Format rejects, such as "{x}", is returned
                // unformatted instead of throwing.
                return string.Format(text!, args);
            }
            catch (FormatException)
            {
                return text!;
            }
        }

        public static void RegisterCustomTranslations(Dictionary<string, Dictionary<string, string>> translations)
        {
            if (translations == null) return;
            lock (Sync)
            {
                foreach (var language in translations)
                {
                    // Entries without a language code or table are skipped; a null text value is
                    // stored, but TryCustom treats it as missing, so the lookup falls through to
                    // the next source.
                    if (string.IsNullOrEmpty(language.Key) || language.Value == null) continue;
                    if (!Custom.TryGetValue(language.Key, out var table))
                    {
                        table = new Dictionary<string, string>(StringComparer.Ordinal);
                        Custom[language.Key] = table;
                    }
                    foreach (var entry in language.Value)
                    {
                        table[entry.Key] = entry.Value;
                    }
                }
            }
        }

        private static bool TryCustom(string language, string key, out string? text)
        {
            text = null;
            return !string.IsNullOrEmpty(language) &&
                   Custom.TryGetValue(language, out var table) &&
                   table.TryGetValue(key, out text) &&
                   text != null;
        }
    }
}
