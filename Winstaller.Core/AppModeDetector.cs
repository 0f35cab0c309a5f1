using System;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core
{
    public class AppModeDetector
    {
        public AppModeDetector(IRegistry registry) { throw new NotImplementedException(); }
        public AppMode DetectMode(string exePath, InstallerConfig config, string[] args) { throw new NotImplementedException(); }
    }
}
