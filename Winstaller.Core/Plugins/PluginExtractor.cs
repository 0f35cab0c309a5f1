using System;
using Winstaller.Sdk;

namespace Winstaller.Core.Plugins
{
    public class PluginExtractor
    {
        public static void CleanUpOldPlugins(ILogger logger) { throw new NotImplementedException(); }
        public PluginExtractor(ILogger logger) { throw new NotImplementedException(); }
        /// <summary>Unpacks the WPLG block into targetDir; null when there is none.</summary>
        public string? ExtractPlugins(string exePath, string targetDir) { throw new NotImplementedException(); }
    }
}
