using System;

namespace Winstaller.Core.Services
{
    public static class StepErrorFormatter
    {
        public static string Format(Exception ex, string localizationKey, string fallbackText) { throw new NotImplementedException(); }
    }
}
