using System;

namespace Winstaller.Core.Services
{
    public class EnvironmentService
    {
        public string GetDesktopFolder(bool machineWide) { throw new NotImplementedException(); }
        public string GetProgramsFolder(bool machineWide) { throw new NotImplementedException(); }
        /// <summary>Path of the running installer (the entry assembly's location).</summary>
        public string GetInstallerPath() { throw new NotImplementedException(); }
        public bool IsAdministrator() { throw new NotImplementedException(); }
    }
}
