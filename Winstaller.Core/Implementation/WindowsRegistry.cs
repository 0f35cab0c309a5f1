using System;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Implementation
{
    public class WindowsRegistry : IRegistry
    {
        public void SetValue(bool machineWide, string keyPath, string name, object value) { throw new NotImplementedException(); }
        public object? GetValue(bool machineWide, string keyPath, string name) { throw new NotImplementedException(); }
        public bool KeyExists(bool machineWide, string keyPath) { throw new NotImplementedException(); }
        public void DeleteKey(bool machineWide, string keyPath) { throw new NotImplementedException(); }
    }
}
