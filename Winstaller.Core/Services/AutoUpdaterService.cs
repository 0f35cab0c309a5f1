using System;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    public class AutoUpdaterService
    {
        public AutoUpdaterService(IRegistry registry, ILogger logger) { throw new NotImplementedException(); }
    }
}
