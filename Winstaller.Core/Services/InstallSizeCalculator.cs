using System;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    public struct InstallSizeResult
    {
        public long TotalBytes { get; set; }
        public bool HasMissingExternal { get; set; }
    }

    public static class InstallSizeCalculator
    {
        public static InstallSizeResult Calculate(IInstallerContext context, InstallerConfig config, IFileSystem fileSystem, IPathVariableResolver resolver, ILogger logger) { throw new NotImplementedException(); }
    }
}
