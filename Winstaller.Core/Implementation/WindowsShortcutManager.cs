using System;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Implementation
{
    public class WindowsShortcutManager : IShortcutManager
    {
        public void CreateShortcut(string shortcutPath, string targetPath, string? arguments, string? workingDirectory, string? description, string? iconPath) { throw new NotImplementedException(); }
        public void DeleteShortcut(string shortcutPath) { throw new NotImplementedException(); }
    }
}
