using System;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    public class PathService : IPathService
    {
        public static bool IsUserDirectory(string path) { throw new NotImplementedException(); }
        public static bool IsRootDirectory(string path) { throw new NotImplementedException(); }
        public static string FormatBytes(long bytes) { throw new NotImplementedException(); }
    }
}
