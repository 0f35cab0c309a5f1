/*
 * Runs the install or uninstall work of one step in a separate elevated process and relays its
 * progress back. The supervising side opens a uniquely named pipe, relaunches the installer, sends
 * the run's choices as one JSON line, then reads lines until done or error. The worker side
 * connects, rebuilds a silent context from those choices with BuildContext, and runs IInstallStep
 * or IUninstallStep. ShouldElevate decides whether a step takes this path at all.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Winstaller.Core.Configuration;
using Winstaller.Core.Context;
using Winstaller.Core.Implementation;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Services;
using Winstaller.Sdk;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Winstaller.Tests")]

namespace Winstaller.Core
{
    /// <summary>
    /// Runs one step's work in an elevated copy of the installer. The supervisor starts the copy
    /// with -elevate-step=N -pipeName=X and sends the run's choices over the pipe; the worker
    /// answers with one JSON object per line: {"type":"progress","percentage":..,"status":..,"log":..},
    /// then {"type":"done"} or {"type":"error","status":"message"}. Under Mono the pipe is a Unix
    /// socket in the temp folder, so both ends need the same TMPDIR.
    /// </summary>
    public static class ElevationWorker
    {
        /// <summary>
        /// No byte order mark is written, so the first line read on either end starts directly with
        /// the JSON that JObject.Parse expects.
        /// </summary>
        private static readonly Encoding PipeEncoding = new UTF8Encoding(false);

        /// <summary>Starts the elevated copy; tests swap it to run the worker themselves.</summary>
        internal static Func<ProcessStartInfo, Process?> StartProcess = Process.Start;

        /// <summary>Worker side: run step stepIndex of this run's pipeline and report over the pipe.</summary>
        public static async Task RunElevatedStepWorkerAsync(int stepIndex, string pipeName, InstallerConfig config, ILogger logger)
        {
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                // Waits up to 30 seconds for the supervisor; Connect throws a TimeoutException if
                // no server appears.
                pipe.Connect(30000);
                // leaveOpen is true, so the using on the pipe alone closes the connection.
                var reader = new StreamReader(pipe, PipeEncoding, false, 4096, true);
                var writer = new StreamWriter(pipe, PipeEncoding, 4096, true) { AutoFlush = true };
                var sendLock = new object();
                void Send(JObject message)
                {
                    // The lock keeps messages sent from different threads from interleaving within
                    // one line.
                    lock (sendLock)
                    {
                        writer.WriteLine(message.ToString(Formatting.None));
                    }
                }

                string? line = await reader.ReadLineAsync().ConfigureAwait(false);
                if (line == null)
                {
                    // A null line means the supervisor closed the pipe before sending its choices.
                    throw new InvalidOperationException("The supervising installer sent no choices.");
                }
                try
                {
                    // Building the context inside the try means a malformed choices line is also
                    // reported to the supervisor as an error.
                    var context = BuildContext(config, logger, JObject.Parse(line));
                    logger.Info($"Elevated worker runs step {stepIndex} in {context.InstallationPath}");
                    var progress = new LineProgress(p => Send(new JObject
                    {
                        ["type"] = "progress",
                        ["percentage"] = p.Percentage,
                        ["status"] = p.Status,
                        ["log"] = p.LogMessage
                    }));
                    if (context.IsUninstall)
                    {
                        // The null-forgiving calls rely on BuildContext registering both step
                        // services.
                        await context.GetService<IUninstallStep>()!.ExecuteAsync(context, progress, CancellationToken.None).ConfigureAwait(false);
                    }
                    else
                    {
                        await context.GetService<IInstallStep>()!.ExecuteAsync(context, progress, CancellationToken.None).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    logger.LogException(ex, $"Elevated step {stepIndex} failed");
                    Send(new JObject { ["type"] = "error", ["status"] = ex.Message });
                    // After the error line is sent the exception still propagates, so the worker
                    // process itself fails too.
                    throw;
                }
                Send(new JObject { ["type"] = "done" });
            }
        }

        /// <summary>True for a machine-wide run without admin rights while Data["Elevation.Allow"] is "true".</summary>
        public static bool ShouldElevate(IInstallerContext context)
        {
            // A type the user chose, stored in Data, wins over the configured installation.type.
            string? type = context.Data.TryGetValue(ContextDataKeys.InstallationType, out var chosen)
                ? chosen
                : context.GetService<InstallerConfig>()?.Installation?.Type;
            // All three conditions must hold. For example, type "System" with ElevationAllow
            // "true" and no admin rights elevates, while "True" or a run as administrator does
            // not.
            return string.Equals(type, "system", StringComparison.OrdinalIgnoreCase)
                && context.Data.TryGetValue(ContextDataKeys.ElevationAllow, out var allow) && allow == "true"
                && !new EnvironmentService().IsAdministrator();
        }

        /// <summary>Supervising side: runs step stepIndex in an elevated copy of the installer, relaying its progress.</summary>
        public static async Task RunStepElevatedAsync(int stepIndex, IInstallerContext context, IProgress<InstallationProgress> progress, CancellationToken cancellationToken)
        {
            // A new GUID per call keeps repeated runs from sharing a pipe, and the server accepts
            // a single client. Arguments that contain a space and are not already quoted get
            // wrapped, so a path like "C:\My App" reaches the worker as one argument.
            string pipeName = "winstaller_" + Guid.NewGuid().ToString("N");
            using (var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                // The run's own arguments, quoted like App's relaunches, plus the worker's two.
                var args = Environment.GetCommandLineArgs().Skip(1)
                    .Concat(new[] { "-elevate-step=" + stepIndex, "-pipeName=" + pipeName })
                    .Select(a => a.Contains(" ") && !a.StartsWith("\"") ? "\"" + a + "\"" : a);
                // The "runas" verb raises the UAC prompt (Windows); a declined prompt throws here.
                Process? worker = StartProcess(new ProcessStartInfo
                {
                    FileName = new EnvironmentService().GetInstallerPath(),
                    Arguments = string.Join(" ", args),
                    UseShellExecute = true,
                    Verb = "runas"
                });

                // The token bounds only this wait for a connection; the reading loop below does
                // not observe it.
                Task connected = pipe.WaitForConnectionAsync(cancellationToken);
                // When StartProcess returns null there is no process to watch, so only the
                // connection is awaited.
                if (worker != null)
                {
                    // Racing the connection against the worker's exit turns a worker that ends
                    // before connecting into an error with its exit code, instead of an endless
                    // wait.
                    await Task.WhenAny(connected, Task.Run(() => worker.WaitForExit())).ConfigureAwait(false);
                    if (!connected.IsCompleted)
                    {
                        throw new InvalidOperationException($"The elevated installer exited with code {worker.ExitCode} before connecting.");
                    }
                }
                await connected.ConfigureAwait(false);

                var reader = new StreamReader(pipe, PipeEncoding, false, 4096, true);
                var writer = new StreamWriter(pipe, PipeEncoding, 4096, true) { AutoFlush = true };
                var choices = new JObject
                {
                    ["installationPath"] = context.InstallationPath,
                    ["isUninstall"] = context.IsUninstall,
                    ["isUpdate"] = context.IsUpdate,
                    ["data"] = JObject.FromObject(context.Data)
                };
                // The choices must be the first line, because the worker reads exactly one line
                // before starting.
                await writer.WriteLineAsync(choices.ToString(Formatting.None)).ConfigureAwait(false);

                string? line;
                while ((line = await reader.ReadLineAsync().ConfigureAwait(false)) != null)
                {
                    // Each line is one JSON object, and a message with an unknown type is ignored.
                    var message = JObject.Parse(line);
                    string? status = (string?)message["status"];
                    switch ((string?)message["type"])
                    {
                        case "progress":
                            // A missing percentage is reported as 0; status and log may be null.
                            progress.Report(new InstallationProgress((int?)message["percentage"] ?? 0, status, (string?)message["log"]));
                            break;
                        case "done":
                            return;
                        case "error":
                            throw new InvalidOperationException(status ?? "The elevated step failed.");
                    }
                }
                // The worker closed the pipe without sending done or error.
                throw new InvalidOperationException("The elevated step ended without a result.");
            }
        }

        /// <summary>
        /// The worker's context: the supervisor's choices over the services App registers for the
        /// install and uninstall work (no UI, plugins or resources).
        /// </summary>
        private static InstallerContext BuildContext(InstallerConfig config, ILogger logger, JObject choices)
        {
            // Identity fields come from the configuration; only the path, Data and the uninstall
            // and update flags come from the supervisor. IsSilent is always true.
            var context = new InstallerContext
            {
                AppName = config.Name,
                AppVersion = config.Version,
                Publisher = config.Publisher ?? string.Empty,
                InstallationPath = (string?)choices["installationPath"] ?? string.Empty,
                Data = choices["data"]?.ToObject<Dictionary<string, string>>() ?? new Dictionary<string, string>(),
                IsSilent = true,
                IsUninstall = (bool?)choices["isUninstall"] ?? false,
                IsUpdate = (bool?)choices["isUpdate"] ?? false,
                ProductCode = config.ProductCode,
                IconPath = config.Icon,
                RegisterInRegistry = config.Register
            };

            IFileSystem fileSystem = new WindowsFileSystem();
            IRegistry registry = new WindowsRegistry();
            IShortcutManager shortcutManager = new WindowsShortcutManager();
            var pathResolver = new PathVariableResolver();
            // The installation path is resolved after appname is set, and the result becomes the
            // installation variable. The icon path is then resolved with both variables in place.
            pathResolver.SetVariable("appname", NameNormalizer.Normalize(config.Name));
            pathResolver.SetVariable("installation", pathResolver.Resolve(context.InstallationPath));
            if (!string.IsNullOrEmpty(context.IconPath))
            {
                context.IconPath = pathResolver.Resolve(context.IconPath);
            }

            var copyService = new CopyService(config, fileSystem, logger, pathResolver);
            var uninstallerService = new UninstallerService(fileSystem, registry, shortcutManager, logger);
            var postInstallService = new PostInstallService(config, fileSystem, registry, shortcutManager, logger, new EnvironmentService());
            var installExecutor = new InstallExecutor();
            var installStepService = new InstallStepService();
            var uninstallStepService = new UninstallStepService();

            // Types not listed here resolve to null, so any service the step code asks for has to
            // be added here.
            context.ServiceResolver = type =>
            {
                if (type == typeof(InstallerConfig)) return config;
                if (type == typeof(CopyService)) return copyService;
                if (type == typeof(UninstallerService)) return uninstallerService;
                if (type == typeof(PostInstallService)) return postInstallService;
                if (type == typeof(InstallExecutor)) return installExecutor;
                if (type == typeof(ILogger)) return logger;
                if (type == typeof(IFileSystem)) return fileSystem;
                if (type == typeof(IRegistry)) return registry;
                if (type == typeof(IShortcutManager)) return shortcutManager;
                if (type == typeof(IInstallStep)) return installStepService;
                if (type == typeof(IUninstallStep)) return uninstallStepService;
                if (type == typeof(IPathVariableResolver)) return pathResolver;
                return null;
            };
            return context;
        }

        /// <summary>Reports at once, in order, on the reporting thread (Progress&lt;T&gt; would post).</summary>
        private sealed class LineProgress : IProgress<InstallationProgress>
        {
            private readonly Action<InstallationProgress> _report;

            public LineProgress(Action<InstallationProgress> report)
            {
                _report = report;
            }

            /// <summary>
            /// Report calls the delegate directly, so each progress line is written before Report
            /// returns and the final done line cannot overtake a pending progress line.
            /// </summary>
            public void Report(InstallationProgress value) => _report(value);
        }
    }
}
