/*
 * End-to-end CLI tests. Run starts winstaller.exe under mono with the repository's stubs folder
 * first on PATH and the temp folder as TMPDIR and TEMP, and captures the exit code and both
 * streams. Project writes a minimal valid config under proj/. One test walks the CLI from a wrong
 * command to a successful build; the other checks both passes of the sign command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Winstaller.Core.Configuration;
using Winstaller.Core.Services;
using Xunit;

namespace Winstaller.Tests.Cli
{
    /// <summary>Runs bin/winstaller.exe under mono, with stubs/ on PATH.</summary>
    public class CliProcessTests
    {
        private static readonly string Bin = Path.Combine(BuildJobTests.Root, "bin");

        private static (int Code, string Out, string Err) Run(TempDir t, string cli, params string[] args)
        {
            // Every argument, the CLI path first, is wrapped in double quotes so a path with
            // spaces stays one argument.
            var psi = new ProcessStartInfo("mono", string.Join(" ", new[] { cli }.Concat(args).Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Stubs come first, so commands the CLI starts are looked up there before anywhere
            // else; ':' is the Unix PATH separator.
            psi.EnvironmentVariables["PATH"] = Path.Combine(BuildJobTests.Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["TMPDIR"] = psi.EnvironmentVariables["TEMP"] = t.Path;
            using var p = Process.Start(psi)!;
            // Stderr is drained asynchronously while stdout is read to the end, so a full stderr
            // pipe cannot stall the child while the test reads stdout.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, err.Result);
        }

        private static string Project(TempDir t, Action<InstallerConfig>? change = null)
        {
            // a.txt sits in proj beside winstaller.json, so the relative source resolves against
            // the config's folder.
            t.File("proj/a.txt");
            var c = new InstallerConfig
            {
                Name = "My App", Version = "2.0", ProductCode = "p", Target = "console",
                Steps = { new StepConfig { Name = "install" } },
                Content = { new ContentItem { Type = "file", Source = "a.txt" } }
            };
            // Lets a test change the config before it is serialized.
            change?.Invoke(c);
            return t.File("proj/winstaller.json", JsonHelper.Serialize(c));
        }

        [Fact]
        public void Cli_reports_usage_config_errors_and_a_missing_console_template_then_builds()
        {
            using var t = new TempDir();
            // A private copy of the CLI and its DLLs without the console template, so the
            // missing-template error can be produced first and then cleared.
            string cli = Path.Combine(t.Path, "cli", "winstaller.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(cli)!);
            foreach (var f in Directory.GetFiles(Bin, "*.dll").Append(Path.Combine(Bin, "winstaller.exe")))
                File.Copy(f, Path.Combine(t.Path, "cli", Path.GetFileName(f)));
            string config = Project(t);

            // An unknown command prints usage to stderr.
            Assert.Contains("Usage: winstaller build <config.json>", Run(t, cli, "pack", config).Err);
            // Malformed JSON exits with 1 and reports the parser's line and position.
            var bad = Run(t, cli, "build", t.File("bad.json", "{\n  \"name\": \"x\",\n  oops\n}"));
            Assert.Equal(1, bad.Code);
            Assert.Contains("line 4, position 0", bad.Err);
            var noName = Run(t, cli, "build", t.File("noname.json", "{ \"productCode\": \"p\" }"));
            Assert.Contains("'name' is required", noName.Err);
            var missing = Run(t, cli, "build", config);
            Assert.Equal(1, missing.Code);
            Assert.Contains("Base Console installer template (winstaller-base-console.exe) not found", missing.Err);

            // With the template placed beside winstaller.exe, the same build succeeds and writes
            // to proj/output by default.
            File.Copy(BuildJobTests.Template, Path.Combine(t.Path, "cli", "winstaller-base-console.exe"));
            var ok = Run(t, cli, "build", config);

            string installer = Path.Combine(t.Path, "proj", "output", "My-App.exe");
            Assert.Equal(0, ok.Code);
            // Stdout ends with the installer path on its own line.
            Assert.EndsWith(Environment.NewLine + installer + Environment.NewLine, ok.Out);
            Assert.True(File.Exists(installer));
        }

        [Theory]
        [InlineData("echo %FILE% [{timestamp}] >> \"LOG\"", 0, "")]
        [InlineData("sh -c \"exit 7\"", 1, "Failed to generate uninstaller signature: Custom signing command failed with exit code 7.")]
        public void Sign_command_runs_through_cmd_for_both_passes(string command, int code, string error)
        {
            using var t = new TempDir();
            string log = Path.Combine(t.Path, "sign.log");
            // Only LOG is replaced here, by the log file path; %FILE% and {timestamp} are left for
            // the CLI to fill in.
            string config = Project(t, c => c.Signing = new SigningConfig { SignCommand = command.Replace("LOG", log), TimestampUrl = "http://127.0.0.1:9/ts" });
            string output = Path.Combine(t.Path, "out");

            // Passes the output folder and the template explicitly after the config.
            var run = Run(t, Path.Combine(Bin, "winstaller.exe"), "build", config, output, BuildJobTests.Template);

            Assert.Equal(code, run.Code);
            // Contains with an empty string always passes, so the success row is checked by its
            // exit code and the log.
            Assert.Contains(error, run.Err);
            if (code == 0)
            {
                string exe = Path.Combine(output, "My-App.exe");
                // Two passes on the same installer path: the first with an empty timestamp, the
                // second with the configured timestamp URL.
                Assert.Equal(new[] { exe + " []", exe + " [http://127.0.0.1:9/ts]" }, File.ReadAllLines(log));
            }
        }
    }
}
