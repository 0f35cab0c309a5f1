/*
 * Builds installers with BuilderService from a temporary directory that holds copies of a compiled
 * assembly under both template names, then checks each output. Target "windows" must give one
 * .exe; "both" must give the .exe and then the .console.exe, in that order in InstallerPaths, with
 * InstallerPath equal to the first. Every output must start with the "MZ" signature and end with
 * the four bytes "WPLD".
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Winstaller.Cli.Services;
using Winstaller.Core.Configuration;
using Winstaller.Core.Services;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;
using Xunit;

namespace Winstaller.Tests.Wpf
{
    /// <summary>
    /// The GUI installer cannot run here. What is checked is that `build` finds the
    /// winstaller-base-windows template (and the console one for "both") and writes an installer
    /// from each.
    /// </summary>
    public class TemplateDiscoveryTests
    {
        [Theory]
        [InlineData("windows", ".exe")]
        [InlineData("both", ".exe|.console.exe")]
        public async Task Build_FindsTemplatesInConfigBaseDirectory(string target, string suffixes)
        {
            string dir = Path.Combine(Path.GetTempPath(), "wst-wpf-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                // Any .NET PE serves as a template: the builder stamps its version resource.
                string builtAssembly = typeof(StepBase).Assembly.Location;
                File.Copy(builtAssembly, Path.Combine(dir, "winstaller-base-windows.exe"));
                File.Copy(builtAssembly, Path.Combine(dir, "winstaller-base-console.exe"));
                var config = new InstallerConfig
                {
                    Name = "Acme App",
                    Version = "1.2.3",
                    Target = target,
                    Steps = { new StepConfig { Name = "install" } }
                };
                string outDir = Path.Combine(dir, "out");

                // The temporary directory is passed as the base directory, so the templates copied
                // into it are the ones found.
                var result = await new BuilderService(config, new NullLogger(), dir).BuildAsync(outDir);

                Assert.True(result.Success, result.ErrorMessage);
                string[] expected = suffixes.Split('|');
                Assert.Equal(expected.Length, result.InstallerPaths.Count);
                // Output names use the normalized product name, so "Acme App" maps to whatever
                // NameNormalizer returns.
                string name = NameNormalizer.Normalize(config.Name);
                for (int i = 0; i < expected.Length; i++)
                {
                    string path = Path.Combine(outDir, name + expected[i]);
                    Assert.Equal(path, result.InstallerPaths[i]);
                    byte[] bytes = File.ReadAllBytes(path);
                    Assert.Equal("MZ", Encoding.ASCII.GetString(bytes, 0, 2));
                    Assert.Equal("WPLD", Encoding.ASCII.GetString(bytes, bytes.Length - 4, 4));
                }
                Assert.Equal(result.InstallerPaths[0], result.InstallerPath);
            }
            finally
            {
                // Runs even when an assert fails, so no temporary files are left.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Discards every message so the build runs without log output.
        /// </summary>
        private sealed class NullLogger : ILogger
        {
            public void Debug(string message) { }
            public void Info(string message) { }
            public void Warning(string message) { }
            public void Error(string message) { }
            public void LogException(Exception ex, string message) { }
        }
    }
}
