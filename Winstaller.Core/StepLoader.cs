using System;
using System.Collections.Generic;
using Winstaller.Core.Configuration;
using Winstaller.Core.Plugins;
using Winstaller.Sdk;

namespace Winstaller.Core
{
    public class StepLoader
    {
        public StepLoader(ILogger logger, PluginFinder pluginFinder) { throw new NotImplementedException(); }
        public List<IStep>? BuildPipeline(InstallerConfig config, InstallerContext context, bool isUninstall) { throw new NotImplementedException(); }
    }
}
