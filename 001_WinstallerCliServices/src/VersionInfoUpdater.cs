using System;
using Winstaller.Core.Configuration;

namespace Winstaller.Cli.Services
{
    public static class VersionInfoUpdater
    {
        public static void UpdateVersionInfo(string exePath, InstallerConfig config) { throw new NotImplementedException(); }
    }
}
