using System;
using System.Threading.Tasks;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>Journal of what an install or update changed, so a failed run can be put back.</summary>
    public class InstallExecutor
    {
        /// <summary>Call before a file is written: an existing file is backed up, a new one remembered.</summary>
        public void RecordFileWrite(string path) { throw new NotImplementedException(); }
        public void RecordDirectoryCreated(string path) { throw new NotImplementedException(); }
        /// <summary>Success: the backups are dropped and the journal cleared.</summary>
        public void Commit() { throw new NotImplementedException(); }
        /// <summary>Failure: new files and folders are removed, backed-up files restored.</summary>
        public Task ExecuteRollbackAsync(IInstallerContext context) { throw new NotImplementedException(); }
    }
}
