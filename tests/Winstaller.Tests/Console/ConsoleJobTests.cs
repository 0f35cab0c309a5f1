using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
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
        }

        public void Dispose()
        {
            try { Directory.Delete(_root, true); } catch { }
        }

        private static string RepoDir
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "bin", "winstaller-base-console.exe")))
                {
                    dir = dir.Parent!;
                }

                return dir.FullName;
            }
        }

        private static string ConsoleExe => Path.Combine(RepoDir, "bin", "winstaller-base-console.exe");

        private string Lad(string app) => Path.Combine(_root, "lad", app);

        [Fact]
        public void Job1_Interactive_InstallsHello_ThenUninstallExeAsksAndRemovesEverything()
        {
            var build = Run(Path.Combine(RepoDir, "bin", "winstaller.exe"), $"build \"{Path.Combine(RepoDir, "examples", "hello", "winstaller.json")}\" \"{Path.Combine(_root, "out")}\"");
            Assert.Equal(0, build.Code);
            File.Copy(Path.Combine(RepoDir, "examples", "hello", "big-data.txt"), Path.Combine(_root, "out", "big-data.txt"));

            var install = Run(Path.Combine(_root, "out", "Hello.exe"), "", "y\n1\n\ny\ny\n");

            Assert.Equal(0, install.Code);
            Assert.Contains("100%", install.Out);
            Assert.Contains(LocalizationManager.GetString("SuccessStep_DescriptionDefault", "Hello"), install.Out);
            foreach (var file in new[] { "docs/readme.txt", "app/hello.cmd", "extras/notes.txt", "install-manifest.json", "uninstall.exe" })
            {
                Assert.True(File.Exists(Path.Combine(Lad("Hello"), file)), file);
            }

            Assert.Equal(2, Files("*.lnk").Length);
            Assert.Single(Directory.GetDirectories(_root, "hello-example", SearchOption.AllDirectories));

            var uninstaller = Path.Combine(Lad("Hello"), "uninstall.exe");
            var declined = Run(uninstaller, "", "n\n");
            Assert.Equal(1, declined.Code);
            Assert.True(File.Exists(uninstaller));

            var uninstall = Run(uninstaller, "", "y\n");

            Assert.Equal(0, uninstall.Code);
            Assert.Contains(LocalizationManager.GetString("SuccessStep_UninstallDescriptionDefault", "Hello"), uninstall.Out);
            Assert.False(Directory.Exists(Lad("Hello")));
            Assert.Empty(Files("*.lnk"));
            Assert.Empty(Directory.GetDirectories(_root, "hello-example", SearchOption.AllDirectories));
        }

        [Theory]
        [InlineData("n\n")]
        [InlineData("")]
        public void Job2_DecliningTheLicense_InstallsNothing(string answers)
        {
            var result = Run(ConsoleExe, $"-config=\"{PlainConfig("license,install")}\"", answers);

            Assert.Equal(1, result.Code);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_root, "lad")));
        }

        [Fact]
        public void Job3_Silent_UsesTheDefaults_AndTheUninstallerRemovesSilently()
        {
            var result = Run(ConsoleExe, $"-silent \"-config={PlainConfig("license,installtype,install,success")}\"");

            Assert.Equal(0, result.Code);
            Assert.DoesNotContain("[y/N]", result.Out);
            Assert.True(File.Exists(Path.Combine(Lad("Plain"), "a.txt")));
            Assert.Single(Files("*.lnk"));

            var uninstall = Run(Path.Combine(Lad("Plain"), "uninstall.exe"), "-uninstall -silent");

            Assert.Equal(0, uninstall.Code);
            Assert.False(Directory.Exists(Lad("Plain")));
        }

        [Fact]
        public void Job4_PlainConfig_LanguageAndDebugLogs()
        {
            var result = Run(ConsoleExe, $"\"-config={PlainConfig("install,success")}\" -lang=xx -min-logs=debug");

            Assert.Equal(0, result.Code);
            Assert.Contains("XX installed", result.Out);
            Assert.True(File.Exists(Path.Combine(Lad("Plain"), "a.txt")));
            Assert.Contains(Files("*.log"), log => File.ReadAllText(log).Contains("[DEBUG]"));
        }

        [Theory]
        [InlineData("", "", "Message_ConfigNotFound")]
        [InlineData("config.json", "{bad", "App_Error_ConfigRead")]
        [InlineData("config.json", "{\"name\":\"x\"}", "App_Error_ConfigRead")]
        [InlineData("install-manifest.json", "{bad", "App_Error_ManifestRead")]
        public void Job5_StartErrors_GoToStderr(string file, string text, string key)
        {
            string exe = Path.Combine(_root, "out", "setup.exe");
            File.Copy(ConsoleExe, exe);
            if (file != "")
            {
                File.WriteAllText(Path.Combine(_root, "out", file), text);
            }

            var result = Run(exe, file.StartsWith("install") ? "-uninstall" : "");

            Assert.Equal(1, result.Code);
            string expected = key == "Message_ConfigNotFound"
                ? LocalizationManager.GetString(key, Path.Combine(_root, "out", "config.json"))
                : LocalizationManager.GetString(key, "");
            Assert.StartsWith(expected, result.Err.Trim());
        }

        [Fact]
        public void Job5_SecondInstance_IsRefused()
        {
            Assert.Equal(0, Run(Path.Combine(RepoDir, "bin", "winstaller.exe"), $"build \"{Path.Combine(RepoDir, "examples", "plugin", "winstaller.json")}\" \"{Path.Combine(_root, "out")}\"").Code);
            string exe = Path.Combine(_root, "out", "Hello-Greeting.exe");
            using (var first = Start(exe, ""))
            {
                var seen = new StringBuilder();
                int c;
                while ((c = first.StandardOutput.Read()) >= 0 && !seen.Append((char)c).ToString().Contains("Who is installing?"))
                {
                }

                var second = Run(exe, "");
                bool firstPluginsKept = Directory.Exists(Path.Combine(_root, "tmp", "winstaller", "plugins", "hello-greeting-example", "1.0.0"));

                first.StandardInput.Close();
                first.WaitForExit(120000);
                Assert.Equal(1, second.Code);
                Assert.Contains(LocalizationManager.GetString("App_Error_AlreadyRunning"), second.Err);
                Assert.True(firstPluginsKept);
            }
        }

        [Fact]
        public void Job5_FailingCopy_OffersRetry_DecliningExits1()
        {
            var result = Run(ConsoleExe, $"\"-config={PlainConfig("install", ",{\"type\":\"external-file\",\"source\":\"missing.txt\"}")}\"", "n\n");

            Assert.Equal(1, result.Code);
            Assert.Contains("Retry", result.Out);
            Assert.False(File.Exists(Path.Combine(Lad("Plain"), "a.txt")));
        }

        [Fact]
        public void Job6_UninstallExe_HandsItsStepsTheRecordedInstallation()
        {
            string config = Path.Combine(_root, "src", "winstaller.json");
            File.WriteAllText(Path.Combine(_root, "src", "a.txt"), "hi");
            File.WriteAllText(config, "{\"name\":\"Plug\",\"version\":\"1.0\",\"productCode\":\"plug-app\",\"target\":\"console\",\"installation\":{\"dir\":\"MyPlugTest\"}," +
                $"\"plugins\":[\"{Path.Combine(RepoDir, "examples", "plugin", "bin", "GreetingPlugin.dll")}\"],\"content\":[{{\"type\":\"file\",\"source\":\"a.txt\"}}]," +
                "\"steps\":[{\"name\":\"install\"}],\"uninstallSteps\":[{\"name\":\"confirmuninstall\"},{\"name\":\"write-greeting\"},{\"name\":\"uninstall\"}]}");
            Assert.Equal(0, Run(Path.Combine(RepoDir, "bin", "winstaller.exe"), $"build \"{config}\" \"{Path.Combine(_root, "out")}\"").Code);
            Assert.Equal(0, Run(Directory.GetFiles(Path.Combine(_root, "out"), "*.exe").Single(), "-silent").Code);

            var uninstall = Run(Path.Combine(Lad("MyPlugTest"), "uninstall.exe"), "-silent");

            Assert.Equal(0, uninstall.Code);
            Assert.False(File.Exists(Path.Combine(Lad("MyPlugTest"), "a.txt")));
            Assert.Equal("Hello, friend!", File.ReadAllText(Path.Combine(Lad("MyPlugTest"), "greeting-note.txt")).Trim());
        }

        /// <summary>A plain config.json beside its sources: one file, a desktop shortcut, a licence, an "xx" translation.</summary>
        private string PlainConfig(string steps, string extraContent = "")
        {
            string src = Path.Combine(_root, "src");
            File.WriteAllText(Path.Combine(src, "a.txt"), "hi");
            File.WriteAllText(Path.Combine(src, "license.txt"), "Plain licence");
            string path = Path.Combine(src, "config.json");
            File.WriteAllText(path, "{\"name\":\"Plain\",\"version\":\"1.0\",\"productCode\":\"plain-app\",\"register\":true," +
                "\"allowedLanguages\":[\"en\",\"xx\"],\"translations\":{\"xx\":{\"InstallStep_InstallSuccess\":\"XX installed\"}}," +
                "\"resources\":{\"license\":\"license.txt\"},\"shortcut\":{\"desktop\":{\"destination\":\"a.txt\"}}," +
                "\"content\":[{\"type\":\"file\",\"source\":\"a.txt\"}" + extraContent + "]," +
                "\"steps\":[" + string.Join(",", steps.Split(',').Select(s => "{\"name\":\"" + s + "\"}")) + "]}");
            return path;
        }

        private Process Start(string exe, string args)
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
            return Process.Start(psi)!;
        }

        private (int Code, string Out, string Err) Run(string exe, string args, string stdin = "")
        {
            using (var process = Start(exe, args))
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
