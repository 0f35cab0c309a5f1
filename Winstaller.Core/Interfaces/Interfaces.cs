using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Sdk;

namespace Winstaller.Core.Interfaces
{
    /// <summary>File operations of a run, so the install works through one place.</summary>
    public interface IFileSystem
    {
        bool FileExists(string path);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        void CopyFile(string source, string destination, bool overwrite);
        void DeleteFile(string path);
        void DeleteDirectory(string path, bool recursive);
        Stream OpenRead(string path);
        Stream Create(string path);
        string ReadAllText(string path);
        void WriteAllText(string path, string text);
        IEnumerable<string> EnumerateFiles(string directory);
        /// <summary>Free bytes on the drive that holds path (or its nearest existing parent); -1 when unknown.</summary>
        long GetAvailableFreeSpace(string path);
        /// <summary>Deletes a folder that cannot be deleted now, once nothing holds it.</summary>
        void ScheduleDirectoryDeletion(string dir);
    }

    /// <summary>Registry access; machineWide picks HKLM over HKCU.</summary>
    public interface IRegistry
    {
        void SetValue(bool machineWide, string keyPath, string name, object value);
        object? GetValue(bool machineWide, string keyPath, string name);
        bool KeyExists(bool machineWide, string keyPath);
        void DeleteKey(bool machineWide, string keyPath);
    }

    public interface IShortcutManager
    {
        void CreateShortcut(string shortcutPath, string targetPath, string? arguments, string? workingDirectory, string? description, string? iconPath);
        void DeleteShortcut(string shortcutPath);
    }

    public interface IPathVariableResolver
    {
        void SetVariable(string name, string value);
        string Resolve(string text);
    }

    public interface IPathService
    {
    }

    public interface INameNormalizer
    {
    }

    public interface ILocalizationService
    {
        string GetString(string key, params object[] args);
    }

    public interface IResourceProvider
    {
        /// <summary>A fresh readable stream over the named WRES entry, or null.</summary>
        Stream? GetResource(string name);
        bool HasResource(string name);
    }

    /// <summary>The install work behind InstallStep: copy, shortcuts, registration, manifest and uninstaller.</summary>
    public interface IInstallStep
    {
        Task ExecuteAsync(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken);
    }

    /// <summary>The removal behind UninstallStep.</summary>
    public interface IUninstallStep
    {
        Task ExecuteAsync(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken);
    }

    /// <summary>Finds the licence text of a LicenseStep.</summary>
    public interface ILicenseStep
    {
        Stream? GetLicenseStream(IInstallerContext context, IDictionary<string, object>? properties);
        bool IsRtfFormat(IInstallerContext context, IDictionary<string, object>? properties);
    }

    /// <summary>Where a downloaded update installer waits until it has run.</summary>
    public interface IPendingUpdateManager
    {
        /// <summary>The path for the installer file of that version; its folder is created.</summary>
        string GetUpdatePath(string productCode, string version, string fileName);
        /// <summary>Removes the product's pending updates, once they have run.</summary>
        void Clear(string productCode);
    }
}
