using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Winstaller.Core.Services
{
    public static class LanguageManager
    {
        /// <summary>
        /// Picks the run's language: the given code, else the UI culture's; when an allow-list is
        /// given and the code is not on it, the list's first entry.
        /// </summary>
        public static void ConfigureLanguage(string? language, List<string>? allowedLanguages = null)
        {
            string lang = string.IsNullOrEmpty(language)
                ? CultureInfo.CurrentUICulture.TwoLetterISOLanguageName
                : language!;

            if (allowedLanguages != null && allowedLanguages.Count > 0 &&
                !allowedLanguages.Any(a => string.Equals(a, lang, StringComparison.OrdinalIgnoreCase)))
            {
                lang = allowedLanguages[0];
            }

            LocalizationManager.CurrentLanguage = lang;
        }
    }
}
