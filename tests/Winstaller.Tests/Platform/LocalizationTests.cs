/*
 * Checks the lookup chain of the static localization state: the active language's custom table,
 * then the custom English table, then built-in strings, then the key itself. ConfigureLanguage
 * with an available-language list changes which table is active, and English is restored in the
 * finally block because this state is shared by every test in the process.
 */
using System.Collections.Generic;
using Winstaller.Core.Services;
using Xunit;

namespace Winstaller.Tests.Platform
{
    public class LocalizationTests
    {
        [Fact]
        public void GetString_falls_back_from_language_to_config_english_to_builtin_to_key()
        {
            LocalizationManager.Initialize();
            LocalizationManager.RegisterCustomTranslations(new Dictionary<string, Dictionary<string, string>>
            {
                ["XQ"] = new Dictionary<string, string> { ["Wt_Greeting"] = "Hallo {0}", ["Wt_Bad"] = "{1}" },
                ["en"] = new Dictionary<string, string> { ["Wt_Greeting"] = "Hello {0}", ["Wt_EnOnly"] = "English only" },
            });
            try
            {
                // The table was registered under "XQ", so the language match must ignore case.
                LanguageManager.ConfigureLanguage("xq");
                Assert.Equal("Hallo Ann", LocalizationManager.GetString("Wt_Greeting", "Ann"));
                Assert.Equal("English only", LocalizationManager.GetString("Wt_EnOnly"));
                Assert.Equal("Next", LocalizationManager.GetString("Button_Next"));
                Assert.Equal("Acme Setup", LocalizationManager.GetString("App_WindowTitle_Install", "Acme"));
                Assert.Equal("Wt_Missing", LocalizationManager.GetString("Wt_Missing"));
                // "{1}" cannot be formatted with one argument; the raw text comes back instead of
                // an exception.
                Assert.Equal("{1}", LocalizationManager.GetString("Wt_Bad", "one"));
                Assert.Equal("Hallo {0}", new LocalizationService().GetString("Wt_Greeting"));

                // xq is not listed, so de is used; de has no custom table, so English text
                // results.
                LanguageManager.ConfigureLanguage("xq", new List<string> { "de" });
                Assert.Equal("Hello Ann", LocalizationManager.GetString("Wt_Greeting", "Ann"));
                LanguageManager.ConfigureLanguage("DE", new List<string> { "xq", "de" });
                Assert.Equal("Hello Ann", LocalizationManager.GetString("Wt_Greeting", "Ann"));
                // fr is unlisted and xq is the only listed language, so xq's text is used.
                LanguageManager.ConfigureLanguage("fr", new List<string> { "xq" });
                Assert.Equal("Hallo Ann", LocalizationManager.GetString("Wt_Greeting", "Ann"));
            }
            finally
            {
                LanguageManager.ConfigureLanguage("en");
            }
        }
    }
}
