using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core
{
    public class InstallerOrchestrator
    {
        public InstallerOrchestrator(InstallerConfig config, IFileSystem fileSystem, IRegistry registry, IShortcutManager shortcutManager, ILogger logger) { throw new NotImplementedException(); }
        public Task<bool> InstallAsync(List<IStep> steps, InstallerContext context) { throw new NotImplementedException(); }
        public Task<bool> UninstallAsync(List<IStep> steps, InstallerContext context) { throw new NotImplementedException(); }
    }
}
