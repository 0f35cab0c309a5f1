using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Winstaller.Core;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Services;
using Winstaller.Sdk;

namespace Winstaller.Tests.Engine
{
    /// <summary>A temp folder with an installer in out/ and the installation in app/, and the run's services over fakes.</summary>
    internal sealed class EngineFixture : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "wst-engine-" + Guid.NewGuid().ToString("N"));
        public string Installer => Path.Combine(Root, "out", "setup.exe");
        public string App => Path.Combine(Root, "app");
        public readonly FakeFileSystem Fs = new FakeFileSystem();
        public readonly FakeRegistry Registry = new FakeRegistry();
        public readonly FakeShortcuts Shortcuts = new FakeShortcuts();
        public readonly FakeResolver Resolver = new FakeResolver();
        public readonly InstallExecutor Journal = new InstallExecutor();
        public InstallerConfig Config = new InstallerConfig { Name = "Demo", Version = "1.2.0", ProductCode = "DemoCode", Publisher = "Acme" };

        public EngineFixture()
        {
            Directory.CreateDirectory(Path.Combine(Root, "out"));
            Resolver.Vars["root"] = Root;
        }

        public string Write(string relative, string text)
        {
            string path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
            return path;
        }

        public string Read(string relative) => File.ReadAllText(Path.Combine(Root, relative));

        public static byte[] Zip(params (string Name, object Data)[] entries)
        {
            var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                foreach (var (name, data) in entries)
                {
                    using var s = zip.CreateEntry(name, CompressionLevel.NoCompression).Open();
                    var bytes = data as byte[] ?? Encoding.UTF8.GetBytes((string)data);
                    s.Write(bytes, 0, bytes.Length);
                }
            }
            return ms.ToArray();
        }

        /// <summary>The installer as the builder lays it out: template bytes, then (data, Int64 length, tag) blocks.</summary>
        public void BuildInstaller(byte[] template, params (string Tag, byte[] Data)[] blocks)
        {
            using var fs = File.Create(Installer);
            fs.Write(template, 0, template.Length);
            foreach (var (tag, data) in blocks)
            {
                fs.Write(data, 0, data.Length);
                fs.Write(BitConverter.GetBytes((long)data.Length), 0, 8);
                fs.Write(Encoding.ASCII.GetBytes(tag), 0, 4);
            }
        }

        public InstallerContext Context(string installationPath = @"%root%\app")
        {
            var copy = new CopyService(Config, Fs, new NullLogger(), Resolver) { InstallerPath = Installer };
            var uninstaller = new UninstallerService(Fs, Registry, Shortcuts, new NullLogger()) { InstallerPath = Installer };
            var post = new PostInstallService(Config, Fs, Registry, Shortcuts, new NullLogger(), new EnvironmentService());
            var services = new Dictionary<Type, object>
            {
                [typeof(InstallerConfig)] = Config, [typeof(CopyService)] = copy, [typeof(UninstallerService)] = uninstaller,
                [typeof(PostInstallService)] = post, [typeof(InstallExecutor)] = Journal, [typeof(ILogger)] = new NullLogger(),
                [typeof(IFileSystem)] = Fs, [typeof(IRegistry)] = Registry, [typeof(IShortcutManager)] = Shortcuts,
                [typeof(IPathVariableResolver)] = Resolver, [typeof(IInstallStep)] = new InstallStepService(), [typeof(IUninstallStep)] = new UninstallStepService(),
            };
            return new InstallerContext
            {
                AppName = Config.Name, AppVersion = Config.Version, ProductCode = Config.ProductCode,
                InstallationPath = installationPath, RegisterInRegistry = Config.Register,
                ServiceResolver = t => services.TryGetValue(t, out var s) ? s : null
            };
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    internal sealed class NullLogger : ILogger
    {
        public void Debug(string message) { }
        public void Info(string message) { }
        public void Warning(string message) { }
        public void Error(string message) { }
        public void LogException(Exception ex, string message) { }
    }

    internal sealed class FakeResolver : IPathVariableResolver
    {
        public readonly Dictionary<string, string> Vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void SetVariable(string name, string value) => Vars[name] = value;
        public string Resolve(string text) => Regex.Replace(text, "%([^%]+)%", m => Vars.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
    }

    internal sealed class FakeRegistry : IRegistry
    {
        public readonly Dictionary<string, Dictionary<string, object>> Keys = new Dictionary<string, Dictionary<string, object>>();
        public bool FailWrites;
        private static string K(bool machineWide, string keyPath) => (machineWide ? "HKLM\\" : "HKCU\\") + keyPath;

        public void SetValue(bool machineWide, string keyPath, string name, object value)
        {
            if (FailWrites) throw new UnauthorizedAccessException("registry denied");
            if (!Keys.TryGetValue(K(machineWide, keyPath), out var values)) Keys[K(machineWide, keyPath)] = values = new Dictionary<string, object>();
            values[name] = value;
        }

        public object? GetValue(bool machineWide, string keyPath, string name) =>
            Keys.TryGetValue(K(machineWide, keyPath), out var v) && v.TryGetValue(name, out var o) ? o : null;
        public bool KeyExists(bool machineWide, string keyPath) => Keys.ContainsKey(K(machineWide, keyPath));
        public void DeleteKey(bool machineWide, string keyPath) => Keys.Remove(K(machineWide, keyPath));
    }

    internal sealed class FakeShortcuts : IShortcutManager
    {
        public readonly List<string> Deleted = new List<string>();
        public void CreateShortcut(string shortcutPath, string targetPath, string? arguments, string? workingDirectory, string? description, string? iconPath) => File.WriteAllText(shortcutPath, targetPath);
        public void DeleteShortcut(string shortcutPath) => Deleted.Add(shortcutPath);
    }

    /// <summary>The disk, with files that refuse deletion (a running uninstaller on Windows).</summary>
    internal sealed class FakeFileSystem : IFileSystem
    {
        public readonly List<string> Locked = new List<string>();
        public readonly List<string> Scheduled = new List<string>();
        public bool FileExists(string path) => File.Exists(path);
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);
        public void CopyFile(string source, string destination, bool overwrite) => File.Copy(source, destination, overwrite);
        public void DeleteFile(string path)
        {
            if (Locked.Contains(Path.GetFileName(path))) throw new IOException("in use");
            File.Delete(path);
        }
        public void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);
        public Stream OpenRead(string path) => File.OpenRead(path);
        public Stream Create(string path) => File.Create(path);
        public string ReadAllText(string path) => File.ReadAllText(path);
        public void WriteAllText(string path, string text) => File.WriteAllText(path, text);
        public IEnumerable<string> EnumerateFiles(string directory) => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories);
        public long GetAvailableFreeSpace(string path) => -1;
        public void ScheduleDirectoryDeletion(string dir) => Scheduled.Add(dir);
    }
}
