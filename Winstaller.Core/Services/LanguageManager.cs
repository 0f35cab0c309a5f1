using System;
using System.Collections.Generic;

namespace Winstaller.Core.Services
{
    public static class LanguageManager
    {
        public static void ConfigureLanguage(string? language, List<string>? allowedLanguages = null) { throw new NotImplementedException(); }
    }
}
