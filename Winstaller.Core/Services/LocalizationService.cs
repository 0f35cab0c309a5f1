using System;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    public class LocalizationService : ILocalizationService
    {
        public string GetString(string key, params object[] args) { throw new NotImplementedException(); }
    }
}
