using System;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    public class UninstallerService
    {
        public UninstallerService(IFileSystem fileSystem, IRegistry registry, IShortcutManager shortcutManager, ILogger logger) { throw new NotImplementedException(); }
    }
}
