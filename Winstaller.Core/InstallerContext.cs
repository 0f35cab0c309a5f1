/*
 * Holds the per-run settings and flags that steps read and change, plus a shared string
 * dictionary. It hands out services through whatever resolver function the run assigns.
 */
using System;
using System.Collections.Generic;
using Winstaller.Sdk;

namespace Winstaller.Core
{
    /// <summary>
    /// The step context of one run. Services come from ServiceResolver, which the start fills.
    /// </summary>
    public class InstallerContext : IInstallerContext
    {
        public string AppName { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string Publisher { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public string InstallationPath { get; set; } = string.Empty;
        public string? IconPath { get; set; }
        public bool IsSilent { get; set; }
        public bool IsUninstall { get; set; }
        public bool IsUpdate { get; set; }
        public bool RegisterInRegistry { get; set; }
        public IDictionary<string, string> Data { get; set; } = new Dictionary<string, string>();
        public Func<Type, object?>? ServiceResolver { get; set; }

        public T? GetService<T>() where T : class
        {
            // Returns null when no resolver is set, when the resolver yields nothing, or when it
            // yields an object that is not a T.
            return ServiceResolver?.Invoke(typeof(T)) as T;
        }
    }

    public enum AppMode
    {
        Install,
        Uninstall,
        AutoUpdater
    }
}
