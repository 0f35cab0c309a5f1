using System;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    public class PendingUpdateManager : IPendingUpdateManager
    {
        public PendingUpdateManager(ILogger logger) { throw new NotImplementedException(); }
    }
}
