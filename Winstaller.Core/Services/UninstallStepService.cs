using System;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    public class UninstallStepService : IUninstallStep
    {
        public Task ExecuteAsync(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken) { throw new NotImplementedException(); }
    }
}
