/*
 * Lets only one process at a time hold a per-product lock file under the temp folder. The
 * constructor tries to create the file exclusively. If the file exists but its recorded PID is not
 * a running process, it deletes the file and tries once more. IsUniqueInstance records the
 * outcome, and Dispose deletes the file only if this instance took it and the file still names
 * this process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Winstaller.Core
{
    /// <summary>
    /// One installer per product code across processes: a lock file
    /// &lt;TEMP&gt;/winstaller/locks/&lt;code&gt;.lock holding the owner's PID, created atomically.
    /// A lock whose owner is no longer running is taken over. (Mono's named mutexes are
    /// process-local, so a mutex would not do.)
    /// </summary>
    public class SingleInstanceGuard : IDisposable
    {
        private readonly string _lockPath;
        private readonly int _pid = Process.GetCurrentProcess().Id;
        private bool _owned;

        public SingleInstanceGuard(string productCode)
        {
            string dir = Path.Combine(Path.GetTempPath(), "winstaller", "locks");
            Directory.CreateDirectory(dir);
            // FileName lower-cases the code and replaces whitespace and invalid file-name
            // characters, so "My App" becomes "my_app"; a null or empty code becomes "default".
            _lockPath = Path.Combine(dir, FileName(productCode) + ".lock");

            IsUniqueInstance = TryCreate();
            if (!IsUniqueInstance && !IsOwnerAlive())
            {
                try
                {
                    // If the delete fails, the second TryCreate below also fails and the instance
                    // is not unique.
                    File.Delete(_lockPath);
                }
                catch (IOException)
                {
                }
                IsUniqueInstance = TryCreate();
            }
            _owned = IsUniqueInstance;
        }

        public bool IsUniqueInstance { get; }

        public void Dispose()
        {
            if (!_owned) return;
            _owned = false;
            try
            {
                // Checking the PID avoids deleting a lock that another process has since taken
                // over.
                if (ReadOwner() == _pid) File.Delete(_lockPath);
            }
            catch (IOException)
            {
            }
        }

        private bool TryCreate()
        {
            try
            {
                // CreateNew fails when the file exists, which makes creating the file and taking
                // ownership one atomic step. FileShare.Read lets other processes read the PID.
                using (var fs = new FileStream(_lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                {
                    var bytes = Encoding.ASCII.GetBytes(_pid.ToString());
                    fs.Write(bytes, 0, bytes.Length);
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private bool IsOwnerAlive()
        {
            int? owner = ReadOwner();
            if (owner == null)
            {
                // The owner may be between creating the file and writing its PID.
                Thread.Sleep(200);
                owner = ReadOwner();
            }
            if (owner == null) return false;
            try
            {
                using (var process = Process.GetProcessById(owner.Value))
                {
                    // Any failure to look up the process, such as an unknown PID, is treated as
                    // the owner being gone.
                    return !process.HasExited;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private int? ReadOwner()
        {
            try
            {
                string text = File.ReadAllText(_lockPath).Trim();
                // Empty or unparsable content returns null, the same as an unreadable file.
                return int.TryParse(text, out int pid) ? pid : (int?)null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        private static string FileName(string productCode)
        {
            var invalid = Path.GetInvalidFileNameChars();
            var chars = (productCode ?? string.Empty).ToLowerInvariant()
                .Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c)
                .ToArray();
            return chars.Length == 0 ? "default" : new string(chars);
        }
    }
}
