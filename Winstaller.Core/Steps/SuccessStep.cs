/*
 * Backs the finish page. It reads the "content" and "launch" properties from the step
 * configuration and, when a launch program is set, resolves its path and starts it. Relative
 * launch paths are anchored at the resolved installation folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Sdk;
using Winstaller.Sdk.Steps;

namespace Winstaller.Core.Steps
{
    [Step("success")]
    [ConsoleView("SuccessStepConsoleView")]
    [WindowsView("SuccessStepView")]
    public class SuccessStep : StepBase
    {
        public StepConfig? Config { get; set; }
        /// <summary>A localization key or literal text shown in place of the default message.</summary>
        public string? Content => GetProperty("content");

        /// <summary>The resolved program the finish page offers to start, or null.</summary>
        public string? LaunchPath
        {
            get
            {
                var launch = GetProperty("launch");
                // A missing or empty "launch" property means nothing is offered, and callers test
                // for null.
                if (string.IsNullOrEmpty(launch))
                {
                    return null;
                }

                var resolver = Context.GetService<IPathVariableResolver>();
                // Variables are resolved first; without a resolver the raw text is used.
                string path = resolver?.Resolve(launch!) ?? launch!;
                // Example: launch "bin\app.exe" with the installation path resolving to C:\Apps\X
                // gives C:\Apps\X\bin\app.exe; a rooted result is returned unchanged.
                if (!Path.IsPathRooted(path))
                {
                    string root = resolver?.Resolve(Context.InstallationPath) ?? Context.InstallationPath;
                    path = Path.Combine(root, path);
                }

                return path;
            }
        }

        public void LaunchApplication()
        {
            var path = LaunchPath;
            if (path == null)
            {
                return;
            }

            // Shell execute lets the path open through its file association. The working directory
            // is the program's folder, or empty when GetDirectoryName returns null.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty
            });
        }

        private string? GetProperty(string name)
        {
            // Null when Config is null, the key is absent or its value is null; any other value is
            // returned through ToString.
            return Config != null && Config.Properties.TryGetValue(name, out var value) ? value?.ToString() : null;
        }
    }
}
