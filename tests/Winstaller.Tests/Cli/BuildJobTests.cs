/*
 * Builder tests that run BuilderService against throwaway folders and inspect the installer it
 * writes. TempDir gives each test a fresh folder, Valid writes a minimal passing config, Plugin
 * compiles a small assembly at test time, and Blocks walks the tagged data blocks appended after
 * the template. The tests cover a full build of the hello example, each validation failure, and
 * how each target finds its templates. Root is found by walking up to Winstaller.sln, and Template
 * is the console base installer expected beside the test binaries.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Winstaller.Cli.Services;
using Winstaller.Core.Configuration;
using Winstaller.Sdk;
using Xunit;

namespace Winstaller.Tests.Cli
{
    /// <summary>
    /// Temp folder with a unique name. Used with using, so Dispose deletes it recursively even when
    /// an assertion fails.
    /// </summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wcli-" + Guid.NewGuid().ToString("N"));
        public TempDir() => Directory.CreateDirectory(Path);
        /// <summary>
        /// Writes text to name under the folder, creating any parent folders in name first, and
        /// returns the full path; the default content is "x".
        /// </summary>
        public string File(string name, string text = "x")
        {
            string p = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
            System.IO.File.WriteAllText(p, text);
            return p;
        }
        public void Dispose() => Directory.Delete(Path, true);
    }

    public class BuildJobTests
    {
        /// <summary>
        /// Shared with CliProcessTests, which finds the bin and stubs folders from it.
        /// </summary>
        internal static readonly string Root = FindRoot();
        internal static readonly string Template = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "winstaller-base-console.exe");

        /// <summary>
        /// Discards every log call, so builds under test produce no log output.
        /// </summary>
        private class NullLog : ILogger
        {
            public void Debug(string m) { }
            public void Info(string m) { }
            public void Warning(string m) { }
            public void Error(string m) { }
            public void LogException(Exception ex, string m) { }
        }

        private static string FindRoot()
        {
            // Climbs parent folders from the test binaries until one holds Winstaller.sln. TrimEnd
            // makes GetDirectoryName go up a level instead of only dropping a trailing separator.
            // With no solution file above, the walk ends in a throw on a null parent.
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Winstaller.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!;
            return dir;
        }

        /// <summary>
        /// Builds into dir/out; a null template leaves the builder to look for its own.
        /// </summary>
        private static Task<BuildResult> Build(InstallerConfig c, string dir, string? template = null) =>
            new BuilderService(c, new NullLog(), dir).BuildAsync(Path.Combine(dir, "out"), template);

        /// <summary>
        /// a.txt is created so validation finds the content source. The name "My App" becomes
        /// My-App in output file names, as the target test shows.
        /// </summary>
        private static InstallerConfig Valid(TempDir t)
        {
            t.File("a.txt");
            return new InstallerConfig
            {
                Name = "My App", Version = "1.2.3", ProductCode = "p", Target = "console",
                Steps = { new StepConfig { Name = "install" } },
                Content = { new ContentItem { Type = "file", Source = "a.txt" } }
            };
        }

        /// <summary>
        /// Compiles code with CodeDom against System.dll and the SDK assembly into name.dll in the
        /// temp folder. Any compiler errors fail the test and are listed in the failure message.
        /// </summary>
        private static string Plugin(TempDir t, string name, string code)
        {
            var p = new CompilerParameters(new[] { "System.dll", typeof(IStep).Assembly.Location }, Path.Combine(t.Path, name + ".dll"));
            var r = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(p, code);
            Assert.False(r.Errors.HasErrors, string.Join("\n", r.Errors.Cast<CompilerError>()));
            return p.OutputAssembly;
        }

        /// <summary>
        /// A minimal concrete IScript; the validation test derives broken variants from it by text
        /// replacement.
        /// </summary>
        private const string Script = "class S : Winstaller.Sdk.IScript { public System.Threading.Tasks.Task RunAsync(Winstaller.Sdk.IInstallerContext c, System.Threading.CancellationToken t) { return null; } }";

        /// <summary>Reads the tagged blocks from the end of a file: tag and data, last block first.</summary>
        internal static List<KeyValuePair<string, byte[]>> Blocks(byte[] file, out long templateEnd)
        {
            var blocks = new List<KeyValuePair<string, byte[]>>();
            long end = file.Length;
            string tag;
            // Each block is its data, then an 8-byte length read with BitConverter, then a 4-byte
            // ASCII tag, so blocks are read backwards from the end. Example: a 1000-byte file
            // ending in a WCFG block of 100 data bytes has its tag at 996, its length at 988 and
            // its data at 888 to 987, and end becomes 888. The loop stops at the first unknown tag
            // or when fewer than 12 bytes remain, leaving end where the template stops.
            while (end >= 12 && new[] { "WCFG", "WRES", "WPLG", "WSIG", "WPLD" }.Contains(tag = Encoding.ASCII.GetString(file, (int)end - 4, 4)))
            {
                long n = BitConverter.ToInt64(file, (int)end - 12);
                end -= 12 + n;
                blocks.Add(new KeyValuePair<string, byte[]>(tag, file.Skip((int)end).Take((int)n).ToArray()));
            }
            templateEnd = end;
            return blocks;
        }

        /// <summary>
        /// Lists entry paths in archive order, which the tests compare exactly.
        /// </summary>
        internal static string[] Entries(byte[] zip) =>
            new ZipArchive(new MemoryStream(zip)).Entries.Select(e => e.FullName).ToArray();

        [Fact]
        public async Task Example_builds_stamped_template_with_blocks_in_order()
        {
            using var t = new TempDir();
            // Copies examples/hello into the temp folder with its relative paths, so the build
            // writes nothing into the source tree.
            foreach (var f in Directory.GetFiles(Path.Combine(Root, "examples", "hello"), "*", SearchOption.AllDirectories))
            {
                var dest = Path.Combine(t.Path, f.Substring(Path.Combine(Root, "examples", "hello").Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                File.Copy(f, dest);
            }
            var config = ConfigLoader.LoadFromFile(Path.Combine(t.Path, "winstaller.json"));
            // The plugin list is set to one freshly compiled script plugin.
            config.Plugins = new List<string> { Plugin(t, "script", Script) };

            var result = await Build(config, t.Path, Template);

            Assert.True(result.Success, result.ErrorMessage);
            Assert.Equal(new[] { Path.Combine(t.Path, "out", "Hello.exe") }, result.InstallerPaths);
            var blocks = Blocks(File.ReadAllBytes(result.InstallerPath), out _);
            // Blocks come back last first, so after the template the file holds WCFG, WRES, WPLG
            // and WPLD in that order; there is no WSIG block here.
            Assert.Equal(new[] { "WPLD", "WPLG", "WRES", "WCFG" }, blocks.Select(b => b.Key));
            // blocks[0] holds the content files, blocks[1] the plugin DLL, blocks[2] a license
            // entry and blocks[3] the JSON config.
            Assert.Equal(new[] { "readme.txt", "app/hello.cmd", "app/data/greeting.txt", "extras.zip" }, Entries(blocks[0].Value));
            Assert.Equal(new[] { "script.dll" }, Entries(blocks[1].Value));
            Assert.Equal(new[] { "license" }, Entries(blocks[2].Value));
            Assert.Contains("\"productCode\": \"hello-example\"", Encoding.UTF8.GetString(blocks[3].Value));

            // The version resource is stamped from the config, while the assembly name stays that
            // of the template.
            var info = FileVersionInfo.GetVersionInfo(result.InstallerPath);
            Assert.Equal(new object[] { "Hello", "Hello", "Example Publisher", "1.0.0", "1.0.0", 1, 0, 0, 0 },
                new object[] { info.ProductName, info.FileDescription, info.CompanyName, info.FileVersion, info.ProductVersion,
                    info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart });
            Assert.Equal("winstaller-base-console", System.Reflection.AssemblyName.GetAssemblyName(result.InstallerPath).Name);
        }

        [Theory]
        [InlineData("steps", "No installation steps defined")]
        [InlineData("icon", "Missing icon file")]
        [InlineData("content", "Missing 7 source item(s)")]
        [InlineData("destination", "content[0].destination: ")]
        [InlineData("version", "version: '1.0-beta'")]
        [InlineData("plugin-missing", "Plugin DLL file not found")]
        [InlineData("plugin-core", "target framework is '.NETCoreApp,Version=v8.0'")]
        [InlineData("plugin-abstract", "does not contain any concrete non-abstract implementations")]
        [InlineData("plugin-oneview", "defines [ConsoleView] but is missing [WindowsView]")]
        public async Task Validation_failure_reports_its_message_and_writes_nothing(string broken, string expected)
        {
            using var t = new TempDir();
            var c = Valid(t);
            // Each case breaks Valid's config in exactly one way, and every case must fail before
            // the out folder is created.
            switch (broken)
            {
                case "steps": c.Steps.Clear(); break;
                case "icon": c.Icon = "app.ico"; break;
                case "content":
                    // Seven missing sources; the message lists five and sums up the other two, as
                    // checked below.
                    for (int i = 0; i < 7; i++) c.Content.Add(new ContentItem { Type = "file", Source = $"gone{i}.txt" });
                    break;
                case "destination": c.Content[0].Destination = "../a.txt"; break;
                case "version": c.Version = "1.0-beta"; break;
                case "plugin-missing": c.Plugins = new List<string> { "none.dll" }; break;
                case "plugin-core":
                    // The attribute declares a .NET Core target framework, and the expected
                    // message shows the builder reads it back and refuses the plugin.
                    c.Plugins = new List<string> { Plugin(t, "core", "[assembly: System.Runtime.Versioning.TargetFramework(\".NETCoreApp,Version=v8.0\")] " + Script) };
                    break;
                case "plugin-abstract":
                    // Makes both the class and RunAsync abstract, leaving no concrete
                    // implementation in the DLL.
                    c.Plugins = new List<string> { Plugin(t, "abs", "public abstract " + Script.Replace("public System", "public abstract System").Replace("{ return null; }", ";")) };
                    break;
                case "plugin-oneview":
                    // A step marked only with [ConsoleView], which the builder requires to be
                    // paired with [WindowsView].
                    c.Plugins = new List<string> { Plugin(t, "one", "[Winstaller.Sdk.ConsoleView(\"V\")] class P : Winstaller.Sdk.IStep { public Winstaller.Sdk.IInstallerContext Context { get; set; } public event System.EventHandler Next, Back, Canceled; public void Start(object p) { } }") };
                    break;
            }

            var result = await Build(c, t.Path, Template);

            Assert.False(result.Success);
            Assert.Contains(expected, result.ErrorMessage);
            Assert.False(Directory.Exists(Path.Combine(t.Path, "out")));
            if (broken == "content")
            {
                Assert.Equal(5, result.ErrorMessage.Split('\n').Count(l => l.StartsWith("  - [file] gone")));
                Assert.EndsWith("... and 2 more. See build log for details.", result.ErrorMessage);
            }
        }

        private const string NoWindowsTemplate = "Base Windows installer template (winstaller-base-windows.exe or winstaller-base.exe) not found. Please ensure that Winstaller is properly installed.";

        [Theory]
        [InlineData("windows", false, NoWindowsTemplate)]
        [InlineData("both", false, NoWindowsTemplate)]
        [InlineData("windows", true, "My-App.exe")]
        [InlineData("both", true, "My-App.exe My-App.console.exe")]
        [InlineData("console", false, "My-App.exe")]
        [InlineData("consol", false, "Unknown target 'consol'. Use \"windows\", \"console\" or \"both\".")]
        public async Task Target_finds_its_templates(string target, bool windowsInConfigBin, string expected)
        {
            using var t = new TempDir();
            var c = Valid(t);
            c.Target = target;
            // The console template copied into the project's bin folder under the Windows
            // template's name is enough for the builder to find a Windows template there.
            if (windowsInConfigBin)
            {
                Directory.CreateDirectory(Path.Combine(t.Path, "bin"));
                File.Copy(Template, Path.Combine(t.Path, "bin", "winstaller-base-windows.exe"));
            }

            // With no explicit template, console succeeds while windows needs
            // bin/winstaller-base-windows.exe, and both produces My-App.exe and
            // My-App.console.exe.
            var result = await Build(c, t.Path);

            // Compares file names on success and the error message on failure, so one expected
            // string covers both outcomes.
            Assert.Equal(expected, result.Success ? string.Join(" ", result.InstallerPaths.Select(Path.GetFileName)) : result.ErrorMessage);
        }
    }
}
