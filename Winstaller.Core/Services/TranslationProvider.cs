/*
 * Holds one process-wide localization service. Current stays null until Initialize is called, and
 * a later call replaces it.
 */
using System;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    /// <summary>Holds the run's localization service.</summary>
    public static class TranslationProvider
    {
        public static ILocalizationService? Current { get; private set; }

        public static void Initialize(ILocalizationService service)
        {
            Current = service;
        }
    }
}
