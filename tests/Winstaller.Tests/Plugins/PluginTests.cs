/*
 * Tests plugin support at two levels. End-to-end tests run the built command-line tools under mono
 * as child processes, with PROGRAMFILES, LOCALAPPDATA and TMPDIR pointed at folders inside a
 * per-test temp directory so every install lands there. In-process tests drive PluginExtractor,
 * PluginFinder and ScriptStep directly, using the prebuilt GreetingPlugin.dll from the examples
 * folder. Root is found once by walking up to the solution file, so the tests need the repository
 * layout with its bin outputs in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core;
using Winstaller.Core.Plugins;
using Winstaller.Core.Steps;
using Winstaller.Sdk;
using Xunit;

namespace Winstaller.Tests.Plugins
{
    public class PluginTests : IDisposable
    {
        private static readonly string Root = FindRoot();
        private static readonly string PluginDll = Path.Combine(Root, "examples", "plugin", "bin", "GreetingPlugin.dll");
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "wpl-" + Guid.NewGuid().ToString("N"));

        public PluginTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void BuiltInstallerAsksGreetingAndWritesItUnderInstallationFolder()
        {
            string outDir = Path.Combine(_dir, "out");
            var build = Run(Path.Combine(Root, "bin", "winstaller.exe"), $"build \"{Path.Combine(Root, "examples", "plugin", "winstaller.json")}\" \"{outDir}\"");
            Assert.True(build.Code == 0, build.Output);

            // The first line answers the name prompt; the extra newlines answer any further
            // prompts so the child never waits on input.
            var run = Run(Directory.GetFiles(outDir, "*.exe").Single(), "", "Ada\n" + new string('\n', 20));
            Assert.True(run.Code == 0, run.Output);
            Assert.Contains("Who is installing?", run.Output);
            // The install folder lies below the redirected LOCALAPPDATA; searching the whole tree
            // avoids depending on its exact subfolder.
            string greeting = Directory.GetFiles(Path.Combine(_dir, "LOCALAPPDATA"), "greeting-note.txt", SearchOption.AllDirectories).Single();
            Assert.Equal("Hello, Ada!", File.ReadAllText(greeting).Trim());
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(greeting)!, "docs", "readme.txt")));
            string plugins = Path.Combine(_dir, "TMPDIR", "winstaller", "plugins");
            // Plugins extracted into the redirected temp folder during the run must be removed by
            // the end; a missing folder counts as empty.
            Assert.Empty(Directory.Exists(plugins) ? Directory.GetFiles(plugins, "*", SearchOption.AllDirectories) : new string[0]);
        }

        [Fact]
        public void ConfigRunLoadsPluginFromBesideTheConfig()
        {
            // The config names GreetingPlugin.dll by bare file name, so the copy beside
            // config.json is the one that must load.
            File.Copy(PluginDll, Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "cfg")).FullName, "GreetingPlugin.dll"));
            // Silent mode asks nothing, so the greeting uses the default name checked below.
            var run = RunConfig("-silent", "greeting", "install", "write-greeting");
            Assert.True(run.Code == 0, run.Output);
            string greeting = Directory.GetFiles(Path.Combine(_dir, "LOCALAPPDATA"), "greeting-note.txt", SearchOption.AllDirectories).Single();
            Assert.Equal("Hello, friend!", File.ReadAllText(greeting).Trim());
        }

        [Fact]
        public void UnknownStepNameEndsWithMessageAndExitOne()
        {
            // RunConfig writes config.json into cfg, so the folder must exist even though no
            // plugin is copied.
            Directory.CreateDirectory(Path.Combine(_dir, "cfg"));
            var run = RunConfig("", "no-such-step");
            Assert.Equal(1, run.Code);
            Assert.Contains("no-such-step", run.Output);
        }

        [Fact]
        public void ExtractsWplgEntriesByFileNameFromBlockWithBuilderLayout()
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                foreach (var name in new[] { "a.dll", "sub/b.dll" })
                {
                    using (var w = new StreamWriter(archive.CreateEntry(name, CompressionLevel.NoCompression).Open()))
                    {
                        w.Write(name);
                    }
                }
            }

            string exe = Path.Combine(_dir, "setup.exe");
            using (var fs = File.Create(exe))
            {
                // The block sits after 100 leading zero bytes and ends with the installer trailer:
                // an 8-byte length (zip.Length is a long) and the ASCII tag.
                fs.Write(new byte[100], 0, 100);
                zip.WriteTo(fs);
                fs.Write(BitConverter.GetBytes(zip.Length), 0, 8);
                fs.Write(Encoding.ASCII.GetBytes("WPLG"), 0, 4);
            }

            string target = Path.Combine(_dir, "plugins");
            Directory.CreateDirectory(target);
            // An older a.dll already in the target must be overwritten.
            File.WriteAllText(Path.Combine(target, "a.dll"), "old");
            var extractor = new PluginExtractor(new Log());

            Assert.Equal(target, extractor.ExtractPlugins(exe, target));
            Assert.Equal("a.dll", File.ReadAllText(Path.Combine(target, "a.dll")));
            // sub/b.dll is written by file name alone, dropping its zip folder.
            Assert.Equal("sub/b.dll", File.ReadAllText(Path.Combine(target, "b.dll")));
            // The plugin DLL carries no WPLG trailer, so nothing is extracted and null is
            // returned.
            Assert.Null(extractor.ExtractPlugins(PluginDll, Path.Combine(_dir, "none")));
        }

        [Fact]
        public void FinderLoadsPluginAgainstLoadedSdkAndSkipsBrokenDll()
        {
            string broken = Path.Combine(_dir, "broken.dll");
            File.WriteAllText(broken, "not an assembly");

            // The broken file comes first, so loading must carry on past a file that is not an
            // assembly.
            var finder = new PluginFinder(new List<string> { broken, PluginDll }, new Log());

            Assert.Equal("GreetingPlugin.GreetingStep", Assert.Single(finder.StepTypes).FullName);
            // The step type must implement the IStep already loaded in the test process, not one
            // from a second copy of the SDK.
            Assert.True(typeof(IStep).IsAssignableFrom(finder.StepTypes[0]));
            Assert.Equal("GreetingPlugin.WriteGreetingScript", Assert.Single(finder.ScriptTypes).FullName);
        }

        [Theory]
        [InlineData(false, "Next")]
        [InlineData(true, "Canceled")]
        public async Task ScriptStepRunsOffCallerThreadThenRaisesNextOrCanceled(bool fail, string expected)
        {
            var gate = new TaskCompletionSource<bool>();
            var log = new Log();
            // The resolver returns the same Log for any requested service type, so whatever the
            // step logs lands in log.Lines.
            var step = new ScriptStep(new Script(gate.Task, fail), null) { Context = new InstallerContext { ServiceResolver = t => log } };
            var raised = new TaskCompletionSource<string>();
            step.Next += (s, e) => raised.TrySetResult("Next");
            // TrySetResult keeps a second event from throwing; only the first one raised counts.
            step.Canceled += (s, e) => raised.TrySetResult("Canceled");

            // Start runs on a pool thread and must return within 10 seconds while the gate is
            // still closed, showing the script does not run on the caller's thread.
            Assert.True(Task.Run(() => step.Start(null)).Wait(10000));
            gate.SetResult(true);

            Assert.Equal(expected, await raised.Task);
            // A failure is logged with the exception message; success logs no such line.
            Assert.Equal(fail, log.Lines.Any(l => l.Contains("script failed")));
        }

        /// <summary>
        /// Writes a console-target config naming the plugin and the given steps in order, then runs
        /// the base console host with it; args follow the quoted -config option.
        /// </summary>
        private (int Code, string Output) RunConfig(string args, params string[] steps)
        {
            string config = Path.Combine(_dir, "cfg", "config.json");
            File.WriteAllText(config, "{ \"name\": \"Plugin Run\", \"version\": \"1.0.0\", \"productCode\": \"plugin-run\", \"target\": \"console\", "
                + "\"plugins\": [\"GreetingPlugin.dll\"], \"steps\": [" + string.Join(",", steps.Select(s => $"{{\"name\":\"{s}\"}}")) + "] }");
            return Run(Path.Combine(Root, "bin", "winstaller-base-console.exe"), $"\"-config={config}\" {args}");
        }

        private (int Code, string Output) Run(string exe, string args, string input = "")
        {
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = _dir,
            };
            // Each redirect folder is created first and its full path handed to the child.
            foreach (var name in new[] { "PROGRAMFILES", "LOCALAPPDATA", "TMPDIR" })
            {
                psi.EnvironmentVariables[name] = Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;
            }

            using (var p = Process.Start(psi)!)
            {
                // Both outputs are drained asynchronously before input is written, so a full pipe
                // cannot stall the child while the test waits on it.
                var output = p.StandardOutput.ReadToEndAsync();
                var error = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(input);
                // Closing stdin gives the child end of input instead of a blocked read.
                p.StandardInput.Close();
                if (!p.WaitForExit(120000))
                {
                    p.Kill();
                }

                // After a kill this waits until the process is gone so ExitCode can be read.
                p.WaitForExit();
                // Standard output comes first, then standard error, in the one string used for
                // assertion messages.
                return (p.ExitCode, output.Result + error.Result);
            }
        }

        private static string FindRoot()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Trimming the trailing separator first makes GetDirectoryName step to the parent
            // rather than return the same folder.
            while (!File.Exists(Path.Combine(dir, "Winstaller.sln")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!;
            }

            return dir;
        }

        private class Script : IScript
        {
            private readonly Task _gate;
            private readonly bool _fail;

            public Script(Task gate, bool fail)
            {
                _gate = gate;
                _fail = fail;
            }

            /// <summary>
            /// Awaiting the gate holds the script until the test opens it; only then does the
            /// failing case throw.
            /// </summary>
            public async Task RunAsync(IInstallerContext context, CancellationToken cancellationToken)
            {
                await _gate;
                if (_fail)
                {
                    throw new InvalidOperationException("script failed");
                }
            }
        }

        private class Log : ILogger
        {
            public List<string> Lines { get; } = new List<string>();
            public void Debug(string message) => Lines.Add(message);
            public void Info(string message) => Lines.Add(message);
            public void Warning(string message) => Lines.Add(message);
            public void Error(string message) => Lines.Add(message);
            /// <summary>
            /// The exception message is appended so a test can search Lines for it.
            /// </summary>
            public void LogException(Exception ex, string message) => Lines.Add(message + " " + ex.Message);
        }
    }
}
