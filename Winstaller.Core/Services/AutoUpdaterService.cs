using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Winstaller.Core.Configuration;
using Winstaller.Core.Interfaces;
using Winstaller.Core.Models;
using Winstaller.Sdk;

namespace Winstaller.Core.Services
{
    /// <summary>
    /// The update feed's answer: the newest version and the absolute URL of its installer.
    /// </summary>
    public class UpdateFeed
    {
        public string Version { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
    }

    /// <summary>
    /// Finds the installed version and folder, reads the update feed (http(s) or file URL) and
    /// downloads a newer installer.
    /// </summary>
    public class AutoUpdaterService
    {
        private readonly IRegistry _registry;
        private readonly ILogger _logger;

        public AutoUpdaterService(IRegistry registry, ILogger logger)
        {
            _registry = registry;
            _logger = logger;
        }

        /// <summary>
        /// The folder of the existing installation: the folder of exePath when install-manifest.json
        /// lies beside it, else the uninstall entry's InstallLocation (HKCU, then HKLM), else fallback.
        /// </summary>
        public string FindInstallationFolder(string productCode, string? exePath, string fallback)
        {
            string? exeDir = string.IsNullOrEmpty(exePath) ? null : Path.GetDirectoryName(exePath);
            if (!string.IsNullOrEmpty(exeDir) && File.Exists(Path.Combine(exeDir, UninstallerService.ManifestFileName)))
            {
                return exeDir!;
            }

            string? location = GetUninstallValue(productCode, "InstallLocation");
            return string.IsNullOrEmpty(location) ? fallback : location!;
        }

        /// <summary>
        /// The uninstall entry's DisplayVersion, else the manifest's Version in installationFolder,
        /// else the version this updater was built with.
        /// </summary>
        public string GetInstalledVersion(InstallerConfig config, string installationFolder)
        {
            string? version = GetUninstallValue(config.ProductCode, "DisplayVersion");
            if (string.IsNullOrEmpty(version))
            {
                version = ReadManifest(installationFolder)?.Version;
            }
            return string.IsNullOrEmpty(version) ? config.Version : version!;
        }

        /// <summary>install-manifest.json of the folder, or null when it is missing.</summary>
        public InstallManifest? ReadManifest(string installationFolder)
        {
            string path = Path.Combine(installationFolder, UninstallerService.ManifestFileName);
            if (!File.Exists(path))
            {
                return null;
            }
            return JsonHelper.Deserialize<InstallManifest>(File.ReadAllText(path, Encoding.UTF8));
        }

        /// <summary>
        /// Reads the feed. Throws when it cannot be fetched, is not JSON, or lacks a valid version or
        /// URL. A relative installer URL is taken relative to the feed.
        /// </summary>
        public async Task<UpdateFeed> ReadFeedAsync(string feedUrl, CancellationToken cancellationToken)
        {
            var feedUri = new Uri(feedUrl);
            string json;
            using (var client = new WebClient())
            using (cancellationToken.Register(client.CancelAsync))
            {
                client.Encoding = Encoding.UTF8;
                json = await client.DownloadStringTaskAsync(feedUri).ConfigureAwait(false);
            }

            var feed = JsonHelper.Deserialize<UpdateFeed>(json);
            if (feed == null || string.IsNullOrWhiteSpace(feed.Url))
            {
                throw new InvalidDataException($"The update feed {feedUrl} names no installer URL.");
            }
            ParseVersion(feed.Version);
            feed.Url = new Uri(feedUri, feed.Url).AbsoluteUri;
            _logger.Info($"Update feed: version {feed.Version} at {feed.Url}");
            return feed;
        }

        /// <summary>Downloads url to destination, reporting percentages when the size is known.</summary>
        public async Task DownloadAsync(string url, string destination, IProgress<int> progress, CancellationToken cancellationToken)
        {
            _logger.Info($"Downloading update from {url} to {destination}");
            using (var client = new WebClient())
            using (cancellationToken.Register(client.CancelAsync))
            {
                client.DownloadProgressChanged += (s, e) => progress.Report(e.ProgressPercentage);
                await client.DownloadFileTaskAsync(new Uri(url), destination).ConfigureAwait(false);
            }
            progress.Report(100);
        }

        /// <summary>Starts Path.Combine(installationFolder, run) when that file exists.</summary>
        public void LaunchApp(string installationFolder, string? run)
        {
            if (string.IsNullOrEmpty(run))
            {
                return;
            }

            string runPath = Path.Combine(installationFolder, run);
            if (!File.Exists(runPath))
            {
                _logger.Error($"Application file not found at: {runPath}");
                return;
            }

            try
            {
                _logger.Info($"Launching application: {runPath}");
                Process.Start(new ProcessStartInfo { FileName = runPath, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to start application: {ex.Message}");
            }
        }

        /// <summary>
        /// Compares dotted versions part by part as numbers; a missing part counts as 0, so "1.2"
        /// equals "1.2.0". Throws FormatException for a part that is not a number.
        /// </summary>
        public static int CompareVersions(string a, string b)
        {
            long[] x = ParseVersion(a);
            long[] y = ParseVersion(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                long px = i < x.Length ? x[i] : 0;
                long py = i < y.Length ? y[i] : 0;
                if (px != py)
                {
                    return px < py ? -1 : 1;
                }
            }
            return 0;
        }

        private static long[] ParseVersion(string version)
        {
            string[] parts = (version ?? string.Empty).Trim().Split('.');
            var numbers = new long[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!long.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                {
                    throw new FormatException($"'{version}' is not a version.");
                }
            }
            return numbers;
        }

        private string? GetUninstallValue(string productCode, string name)
        {
            string keyPath = UninstallerService.GetUninstallKey(productCode);
            object? value = _registry.GetValue(false, keyPath, name) ?? _registry.GetValue(true, keyPath, name);
            return value?.ToString();
        }
    }
}
