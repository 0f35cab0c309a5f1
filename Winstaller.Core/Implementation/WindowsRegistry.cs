/*
 * Implements IRegistry on Microsoft.Win32.Registry. Root picks the hive for each call from
 * machineWide, and each method opens or creates the subkey below it, does one read or write, and
 * disposes the key before returning.
 */
using System;
using Microsoft.Win32;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Implementation
{
    /// <summary>
    /// IRegistry over Microsoft.Win32.Registry: HKLM when machineWide, else HKCU. Mono keeps it in
    /// files: HKCU under $HOME/.mono/registry, HKLM under $MONO_REGISTRY_PATH (default
    /// /etc/mono/registry).
    /// </summary>
    public class WindowsRegistry : IRegistry
    {
        public void SetValue(bool machineWide, string keyPath, string name, object value)
        {
            using (var key = Root(machineWide).CreateSubKey(keyPath))
            {
                key!.SetValue(name, value);
            }
        }

        public object? GetValue(bool machineWide, string keyPath, string name)
        {
            using (var key = Root(machineWide).OpenSubKey(keyPath))
            {
                // A missing key and a missing value both come back as null.
                return key?.GetValue(name);
            }
        }

        public bool KeyExists(bool machineWide, string keyPath)
        {
            using (var key = Root(machineWide).OpenSubKey(keyPath))
            {
                return key != null;
            }
        }

        public void DeleteKey(bool machineWide, string keyPath)
        {
            // The false argument makes deleting a key that does not exist a no-op instead of an
            // error.
            Root(machineWide).DeleteSubKeyTree(keyPath, false);
        }

        private static RegistryKey Root(bool machineWide)
        {
            return machineWide ? Registry.LocalMachine : Registry.CurrentUser;
        }
    }
}
