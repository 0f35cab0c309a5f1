/*
 * Instance wrapper that passes every lookup to the static LocalizationManager, so all instances
 * share one language and one set of translations.
 */
using System;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    /// <summary>ILocalizationService over LocalizationManager.</summary>
    public class LocalizationService : ILocalizationService
    {
        public string GetString(string key, params object[] args)
        {
            return LocalizationManager.GetString(key, args);
        }
    }
}
