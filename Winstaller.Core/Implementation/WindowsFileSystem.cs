using System;
using System.Collections.Generic;
using System.IO;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Implementation
{
    public class WindowsFileSystem : IFileSystem
    {
        public bool FileExists(string path) { throw new NotImplementedException(); }
        public bool DirectoryExists(string path) { throw new NotImplementedException(); }
        public void CreateDirectory(string path) { throw new NotImplementedException(); }
        public void CopyFile(string source, string destination, bool overwrite) { throw new NotImplementedException(); }
        public void DeleteFile(string path) { throw new NotImplementedException(); }
        public void DeleteDirectory(string path, bool recursive) { throw new NotImplementedException(); }
        public Stream OpenRead(string path) { throw new NotImplementedException(); }
        public Stream Create(string path) { throw new NotImplementedException(); }
        public string ReadAllText(string path) { throw new NotImplementedException(); }
        public void WriteAllText(string path, string text) { throw new NotImplementedException(); }
        public IEnumerable<string> EnumerateFiles(string directory) { throw new NotImplementedException(); }
        public long GetAvailableFreeSpace(string path) { throw new NotImplementedException(); }
        public void ScheduleDirectoryDeletion(string dir) { throw new NotImplementedException(); }
    }
}
