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
        /// <summary>
        /// Bytes of the content: embedded items from the payload entries (or the source files in
        /// a run without payload), external items from beside the installer (the source folder in a
        /// run without payload).
        /// </summary>
        public static InstallSizeResult Calculate(IInstallerContext context, InstallerConfig config, IFileSystem fileSystem, IPathVariableResolver resolver, ILogger logger)
        {
            if (config == null) return new InstallSizeResult();
            var copyService = context?.GetService<CopyService>() ?? new CopyService(config, fileSystem, logger, resolver);
            return copyService.Measure();
        }
    }
}
