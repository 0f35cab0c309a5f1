using System;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    public static class TranslationProvider
    {
        public static void Initialize(ILocalizationService service) { throw new NotImplementedException(); }
    }
}
