using System;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    public class PostInstallService
    {
        public PostInstallService(InstallerConfig config, IFileSystem fileSystem, IRegistry registry, IShortcutManager shortcutManager, ILogger logger, EnvironmentService environment) { throw new NotImplementedException(); }
    }
}
