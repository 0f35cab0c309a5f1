using System;
using System.Collections.Generic;
using System.IO;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    public class LicenseStepService : ILicenseStep
    {
        public Stream? GetLicenseStream(IInstallerContext context, IDictionary<string, object>? properties) { throw new NotImplementedException(); }
        public bool IsRtfFormat(IInstallerContext context, IDictionary<string, object>? properties) { throw new NotImplementedException(); }
    }
}
