using System;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    public class CopyService
    {
        public CopyService(InstallerConfig config, IFileSystem fileSystem, ILogger logger, IPathVariableResolver resolver) { throw new NotImplementedException(); }
    }
}
