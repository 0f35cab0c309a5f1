using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Winstaller.Core.Services;
using Xunit;

namespace Winstaller.Tests.Console
{
    /// <summary>
    /// The console installer's jobs, run as a child process under mono with every folder it
    /// writes (program files, local app data, temp, home and the registry) in a temp root.
    /// </summary>
    public class ConsoleJobTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wconsole-" + Guid.NewGuid().ToString("N"));

        public ConsoleJobTests()
        {
            foreach (var dir in new[] { "pf", "lad", "tmp", "home", "machine", "src", "out" })
            {
                Directory.CreateDirectory(Path.Combine(_root, dir));
            }

            LocalizationManager.Initialize();
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        private static string BinDir
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "bin", "winstaller-base-console.exe")))
                {
                    dir = dir.Parent!;
                }

                return Path.Combine(dir.FullName, "bin");
            }
        }

        private string InstallDir => Path.Combine(_root, "lad", "hello");

        private (int Code, string Out, string Err) Run(string exe, string args, string stdin = "")
        {
            var psi = new ProcessStartInfo("mono", $"\"{exe}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = _root
            };
            psi.EnvironmentVariables["PROGRAMFILES"] = Path.Combine(_root, "pf");
            psi.EnvironmentVariables["LOCALAPPDATA"] = Path.Combine(_root, "lad");
            foreach (var name in new[] { "TEMP", "TMP", "TMPDIR" })
            {
                psi.EnvironmentVariables[name] = Path.Combine(_root, "tmp");
            }

            psi.EnvironmentVariables["HOME"] = Path.Combine(_root, "home");
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(_root, "machine");
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";

            using (var process = Process.Start(psi)!)
            {
                var output = process.StandardOutput.ReadToEndAsync();
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(stdin);
                process.StandardInput.Close();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                }

                process.WaitForExit();
                return (process.ExitCode, output.Result, error.Result);
            }
        }

        private string[] Files(string pattern) => Directory.GetFiles(_root, pattern, SearchOption.AllDirectories);
    }
}
