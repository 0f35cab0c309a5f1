using System;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;

namespace Winstaller.Core
{
    public static class ElevationWorker
    {
        /// <summary>Worker side: run step stepIndex of this run's pipeline and report over the pipe.</summary>
        public static Task RunElevatedStepWorkerAsync(int stepIndex, string pipeName, InstallerConfig config, ILogger logger) { throw new NotImplementedException(); }

        /// <summary>True for a machine-wide run without admin rights while Data["Elevation.Allow"] is "true".</summary>
        public static bool ShouldElevate(IInstallerContext context) { throw new NotImplementedException(); }

        /// <summary>Supervising side: runs step stepIndex in an elevated copy of the installer, relaying its progress.</summary>
        public static Task RunStepElevatedAsync(int stepIndex, IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken) { throw new NotImplementedException(); }
    }
}
