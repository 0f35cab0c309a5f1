using System;
using System.Collections.Generic;

namespace Winstaller.Core.Services
{
    public static class LocalizationManager
    {
        public static void Initialize() { throw new NotImplementedException(); }
        public static string GetString(string key, params object[] args) { throw new NotImplementedException(); }
        public static void RegisterCustomTranslations(Dictionary<string, Dictionary<string, string>> translations) { throw new NotImplementedException(); }
    }
}
