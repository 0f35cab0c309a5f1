using System;
using System.IO;

namespace Winstaller.Core.Services
{
    public static class PeHeaderHelper
    {
        /// <summary>peHeaderOffset: file offset of "PE\0\0"; entryOffset: file offset of the security directory entry; secDirRva/size: the entry's values.</summary>
        public static bool GetSecurityDirectoryInfo(FileStream fs, out int peHeaderOffset, out int entryOffset, out int secDirRva, out int size) { throw new NotImplementedException(); }
    }
}
