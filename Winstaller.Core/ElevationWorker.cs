using System;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;

namespace Winstaller.Core
{
    public static class ElevationWorker
    {
        public static Task RunElevatedStepWorkerAsync(int stepIndex, string pipeName, InstallerConfig config, ILogger logger) { throw new NotImplementedException(); }
    }
}
