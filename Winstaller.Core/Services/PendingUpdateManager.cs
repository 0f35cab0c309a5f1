using System;
using System.IO;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// Keeps a downloaded installer under %TEMP%\winstaller\updates\&lt;product&gt;\&lt;version&gt;
    /// until it has run; the next update check clears the product's folder.
    /// </summary>
    public class PendingUpdateManager : IPendingUpdateManager
    {
        private readonly ILogger _logger;

        public PendingUpdateManager(ILogger logger)
        {
            _logger = logger;
        }

        public string GetUpdatePath(string productCode, string version, string fileName)
        {
            string dir = Path.Combine(GetProductFolder(productCode), version);
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, fileName);
        }

        public void Clear(string productCode)
        {
            string dir = GetProductFolder(productCode);
            if (!Directory.Exists(dir))
            {
                return;
            }

            try
            {
                Directory.Delete(dir, true);
                _logger.Debug($"Cleared pending updates in {dir}");
            }
            catch (Exception ex)
            {
                // A previous update installer may still be running from it; the next check retries.
                _logger.Warning($"Could not clear pending updates in {dir}: {ex.Message}");
            }
        }

        private static string GetProductFolder(string productCode)
            => Path.Combine(Path.GetTempPath(), "winstaller", "updates", NameNormalizer.Normalize(productCode));
    }
}
