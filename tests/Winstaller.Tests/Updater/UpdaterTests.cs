/*
 * Exercises the self-update path: the update check against a JSON feed read through a file URI,
 * the update-installer step that installs over an existing location and rolls back on failure, the
 * elevation supervisor and worker talking over a named pipe, version comparison and mode
 * detection. Each test instance gets its own temp directory holding an app folder with a manifest,
 * an app.txt and a generated app.exe that writes its arguments to a marker file, so tests observe
 * launches by polling for that file. Context hands the shared config, logger, executor, fake
 * registry and optional install step to steps through a ServiceResolver lambda. Dispose restores
 * the static process starter that two tests replace, clears pending updates and deletes the
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core;
using Winstaller.Core.Configuration;
using Winstaller.Core.Implementation;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Services;
using Winstaller.Core.Steps;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;
using Xunit;

namespace Winstaller.Tests.Updater
{
    public sealed class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A fresh directory per instance; xUnit creates one instance per test, so tests never
        /// share files, and Dispose deletes it.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wupd_" + Guid.NewGuid().ToString("N"))).FullName;
        private readonly string _app;
        private readonly InstallerConfig _config;
        private readonly InMemoryLogger _logger = new InMemoryLogger();
        private readonly InstallExecutor _executor = new InstallExecutor();
        private readonly Dictionary<string, object> _registry = new Dictionary<string, object>();
        /// <summary>
        /// Resolved for IInstallStep by Context; it stays null unless a test assigns it.
        /// </summary>
        private IInstallStep? _install;

        public UpdaterTests()
        {
            _app = Directory.CreateDirectory(Path.Combine(_dir, "app")).FullName;
            _config = new InstallerConfig
            {
                Name = "App",
                Version = "1.0",
                ProductCode = "wupd" + Guid.NewGuid().ToString("N"),
                Updater = new UpdaterConfig { Url = new Uri(Path.Combine(_dir, "feed.json")).AbsoluteUri, Run = "app.exe" }
            };
            // Installed version 1.2.0 with system installation type; the update-installer test
            // expects Installation.Type to end as this "system" rather than the "local" it sets.
            File.WriteAllText(Path.Combine(_app, "install-manifest.json"), "{\"version\":\"1.2.0\",\"installationType\":\"system\"}");
            File.WriteAllText(Path.Combine(_app, "app.txt"), "v1");
            // Running this app.exe writes its arguments to _dir/launched.
            Exe(Path.Combine(_app, "app.exe"), "launched");
        }

        public void Dispose()
        {
            // Two tests replace this static hook; putting Process.Start back keeps later tests in
            // the same process from using their fake.
            ElevationWorker.StartProcess = Process.Start;
            new PendingUpdateManager(_logger).Clear(_config.ProductCode);
            Directory.Delete(_dir, true);
        }

        /// <summary>Stand-in for the app and for a downloaded installer: an exe that writes its arguments to _dir/marker.</summary>
        private void Exe(string path, string marker)
        {
            var name = new AssemblyName(Path.GetFileNameWithoutExtension(path));
            // Save access with the target directory lets asm.Save write the file next to path.
            var asm = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, Path.GetDirectoryName(path));
            var type = asm.DefineDynamicModule(name.Name, Path.GetFileName(path)).DefineType("P", TypeAttributes.Public);
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), new[] { typeof(string[]) });
            var il = main.GetILGenerator();
            // The stack ends as path, " ", args, so Join(" ", args) then WriteAllText(path,
            // joined) runs; "app.exe a b" writes "a b", and no arguments writes an empty file.
            il.Emit(OpCodes.Ldstr, Path.Combine(_dir, marker));
            il.Emit(OpCodes.Ldstr, " ");
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(string).GetMethod("Join", new[] { typeof(string), typeof(string[]) })!);
            il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllText", new[] { typeof(string), typeof(string) })!);
            il.Emit(OpCodes.Ret);
            type.CreateType();
            // A console entry point makes the saved file a runnable exe.
            asm.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            asm.Save(Path.GetFileName(path));
        }

        private string? Marker(string name)
        {
            string path = Path.Combine(_dir, name);
            // Polls up to 100 times at 100 ms, about ten seconds, because the launched process
            // runs on its own schedule.
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            // Gives the writer a moment to finish after the file first appears.
            Thread.Sleep(100);
            // Null means nothing was launched within the wait.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        private InstallerContext Context()
        {
            // The updater reads registry values from _registry through FakeRegistry.
            var updater = new AutoUpdaterService(new FakeRegistry(_registry), _logger);
            var pending = new PendingUpdateManager(_logger);
            return new InstallerContext
            {
                ProductCode = _config.ProductCode,
                InstallationPath = _app,
                IsSilent = true,
                IsUpdate = true,
                ServiceResolver = t =>
                    t == typeof(InstallerConfig) ? _config :
                    t == typeof(ILogger) ? _logger :
                    t == typeof(AutoUpdaterService) ? updater :
                    t == typeof(IPendingUpdateManager) ? pending :
                    t == typeof(InstallExecutor) ? _executor :
                    t == typeof(IInstallStep) ? (object?)_install : null
            };
        }

        /// <summary>
        /// Completes with whichever of Next or Canceled fires first; later events are ignored by
        /// TrySetResult. It must be subscribed before the step runs.
        /// </summary>
        private static Task<string> Outcome(StepBase step)
        {
            var done = new TaskCompletionSource<string>();
            step.Next += (s, e) => done.TrySetResult("next");
            step.Canceled += (s, e) => done.TrySetResult("canceled");
            return done.Task;
        }

        private async Task<(string, List<string>)> Check(string? feed)
        {
            // A null feed writes nothing, so the check meets a missing feed.json.
            if (feed != null) File.WriteAllText(Path.Combine(_dir, "feed.json"), feed);
            var step = new AutoUpdateInstallStep { Context = Context() };
            var outcome = Outcome(step);
            var statuses = new List<string>();
            // Each status message goes into the list through Add.
            await step.RunUpdateCheckAsync(new Progress<int>(), statuses.Add, CancellationToken.None, _ => { });
            return (await outcome, statuses);
        }

        [Fact]
        public async Task NoNewerVersion_LaunchesRunAndEnds()
        {
            // Feed 1.2 equals the manifest's 1.2.0 as CompareVersions counts it, so no update
            // runs; the step moves on and still starts app.exe.
            var (outcome, _) = await Check("{\"version\":\"1.2\",\"url\":\"setup.exe\"}");

            Assert.Equal("next", outcome);
            Assert.NotNull(Marker("launched"));
        }

        [Fact]
        public void Programs_UpdaterInstallsNewerVersionAndRelaunchesApp()
        {
            string app = Path.Combine(_dir, "installed");
            // Build("2.0") writes its installer to _dir/v2 (v plus the first character of the
            // version), the folder this relative url names beside feed.json.
            File.WriteAllText(Path.Combine(_dir, "feed.json"), $"{{\"version\":\"2.0\",\"url\":\"v2/{NameNormalizer.Normalize(_config.Name)}.exe\"}}");
            // Installs 1.0 silently into _dir/installed; the updater section in w.json is what
            // puts updater.exe there.
            Assert.Equal(0, Run(Build("1.0", app), "-silent"));
            // Version 2.0 is only built, so it is reached through the feed alone.
            Build("2.0", app);

            // The installed updater must find 2.0 in the feed, run it, and have it start app.exe.
            Assert.Equal(0, Run(Path.Combine(app, "updater.exe"), "-silent"));

            // An empty marker shows app.exe was started with no arguments.
            Assert.Equal("", Marker("launched"));
            Assert.Equal("2.0", File.ReadAllText(Path.Combine(app, "app.txt")));
            Thread.Sleep(1000); // the update installer ends after starting the app
        }

        private string Build(string version, string app)
        {
            // "1.0" gives _dir/v1 and "2.0" gives _dir/v2.
            string src = Directory.CreateDirectory(Path.Combine(_dir, "v" + version[0])).FullName;
            File.WriteAllText(Path.Combine(src, "app.txt"), version);
            File.Copy(Path.Combine(_app, "app.exe"), Path.Combine(src, "app.exe"));
            File.WriteAllText(Path.Combine(src, "w.json"), Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                name = _config.Name, version, productCode = _config.ProductCode, target = "console",
                steps = new[] { new { name = "install" } },
                installation = new { dir = app },
                content = new[] { new { type = "file", source = "app.txt" }, new { type = "file", source = "app.exe" } },
                updater = new { url = _config.Updater!.Url, run = "app.exe" }
            }));
            // Uses the winstaller.exe in the repository bin folder, five levels above the test
            // output directory.
            Assert.Equal(0, Run(Path.Combine(Bin, "winstaller.exe"), $"build \"{src}/w.json\" \"{src}\""));
            return Path.Combine(src, NameNormalizer.Normalize(_config.Name) + ".exe");
        }

        private static readonly string Bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../bin"));

        private int Run(string exe, string args)
        {
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}") { UseShellExecute = false };
            // Points temp, local app data, program files and home at _dir, so everything the child
            // processes write lands in the folder Dispose deletes.
            foreach (var v in new[] { "TMPDIR", "LOCALAPPDATA", "PROGRAMFILES", "HOME" }) psi.EnvironmentVariables[v] = _dir;
            using (var p = Process.Start(psi)!)
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Theory]
        [InlineData("{\"version\":")]
        [InlineData("{\"version\":\"two\",\"url\":\"setup.exe\"}")]
        [InlineData(null)]
        public async Task BadFeed_ShowsStatusAndLaunchesAppAnyway(string? feed)
        {
            var (outcome, statuses) = await Check(feed);

            Assert.Equal("next", outcome);
            // A bad feed must still yield at least two status messages before the app starts.
            Assert.True(statuses.Count >= 2);
            Assert.NotNull(Marker("launched"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task UpdateInstaller_ReplacesFilesOrRollsBackHalfDoneUpdate(bool fail)
        {
            // FakeInstall writes v2 files and, when fail is set, throws after writing.
            _install = new FakeInstall(fail);
            // InstallLocation from the user-scope registry is where the step must install,
            // overriding the path set below.
            _registry["InstallLocation"] = _app;
            var context = Context();
            // Wrong path and type on purpose; the asserts check that the step replaces both.
            context.InstallationPath = Path.Combine(_dir, "elsewhere");
            context.Data["Installation.Type"] = "local";
            var step = new UpdateInstallerStep { Context = context };
            var outcome = Outcome(step);

            step.Start(null);

            Assert.Equal(fail ? "canceled" : "next", await outcome);
            Assert.Equal(_app, context.InstallationPath);
            Assert.Equal("system", context.Data["Installation.Type"]);
            Assert.Equal(fail ? "v1" : "v2", File.ReadAllText(Path.Combine(_app, "app.txt")));
            Assert.Equal(!fail, File.Exists(Path.Combine(_app, "new.txt")));
            // On failure it checks at once instead of polling, since no launch is expected.
            Assert.True(fail ? !File.Exists(Path.Combine(_dir, "launched")) : Marker("launched") != null);
        }

        private sealed class FakeRegistry : IRegistry
        {
            private readonly Dictionary<string, object> _userValues;
            public FakeRegistry(Dictionary<string, object> userValues) => _userValues = userValues;
            /// <summary>
            /// Only user-scope values are returned; machine-wide lookups always give null, and the
            /// other members throw, so any write or key query fails the test.
            /// </summary>
            public object? GetValue(bool machineWide, string keyPath, string name) => !machineWide && _userValues.TryGetValue(name, out var v) ? v : null;
            public void SetValue(bool machineWide, string keyPath, string name, object value) => throw new NotSupportedException();
            public bool KeyExists(bool machineWide, string keyPath) => throw new NotSupportedException();
            public void DeleteKey(bool machineWide, string keyPath) => throw new NotSupportedException();
        }

        private sealed class FakeInstall : IInstallStep
        {
            private readonly bool _fail;
            public FakeInstall(bool fail) => _fail = fail;

            public Task ExecuteAsync(IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken)
            {
                var executor = context.GetService<InstallExecutor>()!;
                foreach (var name in new[] { "app.txt", "new.txt" })
                {
                    string path = Path.Combine(context.InstallationPath, name);
                    // Each path is recorded before it is written, and Commit runs only when _fail
                    // is false, so a failed run leaves the writes uncommitted.
                    executor.RecordFileWrite(path);
                    File.WriteAllText(path, "v2");
                }
                if (_fail) throw new IOException("disk full");
                executor.Commit();
                return Task.CompletedTask;
            }
        }

        [Fact]
        public async Task Supervisor_SendsChoicesRelaysProgressAndThrowsWorkerError()
        {
            string? choices = null;
            // Instead of starting a process, this checks the arguments, runs a pipe client on a
            // background task and returns null.
            ElevationWorker.StartProcess = psi =>
            {
                string pipeName = Arg(psi, "-pipeName=");
                Assert.Contains("-elevate-step=3", psi.Arguments);
                Assert.Equal("runas", psi.Verb);
                Task.Run(() =>
                {
                    using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                    {
                        pipe.Connect(10000);
                        var reader = new StreamReader(pipe);
                        var writer = new StreamWriter(pipe) { AutoFlush = true };
                        // The first line the supervisor sends is the serialized choices.
                        choices = reader.ReadLine();
                        writer.WriteLine("{\"type\":\"progress\",\"percentage\":40,\"status\":\"Copying\",\"log\":\"a.txt\"}");
                        // One progress message then an error; the error's status becomes the
                        // exception message.
                        writer.WriteLine("{\"type\":\"error\",\"status\":\"boom\"}");
                    }
                });
                return null;
            };
            var reports = new List<InstallationProgress>();
            var context = Context();
            context.Data["Installation.Type"] = "system";

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                ElevationWorker.RunStepElevatedAsync(3, context, new SyncProgress(reports.Add), CancellationToken.None));

            Assert.Equal("boom", ex.Message);
            Assert.Contains("\"installationPath\"", choices);
            Assert.Contains("\"Installation.Type\":\"system\"", choices);
            // Only the progress message yields a report.
            var report = Assert.Single(reports);
            Assert.Equal((40, "Copying", "a.txt"), (report.Percentage, report.Status, report.LogMessage));
        }

        [Fact]
        public async Task ElevatedStep_WorkerRunsTheInstallAndSupervisorRelaysIt()
        {
            ElevationWorker.StartProcess = psi =>
            {
                // Runs the worker in this process with the step index and pipe name parsed from
                // the arguments.
                Task.Run(() => ElevationWorker.RunElevatedStepWorkerAsync(int.Parse(Arg(psi, "-elevate-step=")), Arg(psi, "-pipeName="), _config, _logger));
                return null;
            };
            var context = Context();
            context.InstallationPath = Path.Combine(_dir, "machine");
            context.Data["Installation.Type"] = "system";
            var reports = new List<InstallationProgress>();

            // Step 1 must write install-manifest.json into the machine path.
            await ElevationWorker.RunStepElevatedAsync(1, context, new SyncProgress(reports.Add), CancellationToken.None);

            Assert.NotEmpty(reports);
            Assert.True(File.Exists(Path.Combine(_dir, "machine", "install-manifest.json")));
        }

        private static string Arg(ProcessStartInfo psi, string prefix)
            => psi.Arguments.Split(' ').Single(a => a.StartsWith(prefix)).Substring(prefix.Length);

        /// <summary>
        /// Calls the callback directly on the reporting thread, unlike Progress&lt;T&gt;, which
        /// posts through the synchronization context, so reports are already in the list when the
        /// await returns.
        /// </summary>
        private sealed class SyncProgress : IProgress<InstallationProgress>
        {
            private readonly Action<InstallationProgress> _report;
            public SyncProgress(Action<InstallationProgress> report) => _report = report;
            public void Report(InstallationProgress value) => _report(value);
        }

        /// <summary>
        /// Parts compare as numbers: 1.10 beats 1.9 because 10 &gt; 9, a missing part counts lower
        /// (1.2 &lt; 1.2.1), and 2 beats 1.99.99 on the first part.
        /// </summary>
        [Theory]
        [InlineData("1.2.0", "1.2", 0)]
        [InlineData("1.10", "1.9", 1)]
        [InlineData("1.2", "1.2.1", -1)]
        [InlineData("2", "1.99.99", 1)]
        public void CompareVersions_IsNumericPartByPart(string a, string b, int expected)
        {
            Assert.Equal(expected, AutoUpdaterService.CompareVersions(a, b));
        }

        /// <summary>
        /// -uninstall always wins; an Uninstall file name in any case gives Uninstall; updater.exe
        /// gives AutoUpdater only when an Updater section exists, and Install otherwise.
        /// </summary>
        [Theory]
        [InlineData("/x/setup.exe", "", true, AppMode.Install)]
        [InlineData("/x/setup.exe", "-uninstall", true, AppMode.Uninstall)]
        [InlineData("/x/Uninstall.EXE", "", false, AppMode.Uninstall)]
        [InlineData("/x/Updater.exe", "", true, AppMode.AutoUpdater)]
        [InlineData("/x/updater.exe", "", false, AppMode.Install)]
        [InlineData("/x/updater.exe", "-uninstall", true, AppMode.Uninstall)]
        public void DetectMode_FromFileNameArgsAndUpdaterConfig(string exe, string arg, bool updater, AppMode expected)
        {
            var config = new InstallerConfig { Updater = updater ? new UpdaterConfig() : null };
            var args = arg.Length == 0 ? new string[0] : new[] { arg };

            Assert.Equal(expected, new AppModeDetector(new WindowsRegistry()).DetectMode(exe, config, args));
        }
    }
}
