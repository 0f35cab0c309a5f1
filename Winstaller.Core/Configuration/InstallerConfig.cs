using System.Collections.Generic;

namespace Winstaller.Core.Configuration
{
    /// <summary>
    /// The installer project: read from winstaller.json by the builder, embedded as WCFG, read back
    /// by the installers. JSON names are camelCase.
    /// </summary>
    public class InstallerConfig
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = string.Empty;
        public string ProductCode { get; set; } = string.Empty;
        public string? Publisher { get; set; }
        public bool RunAsAdmin { get; set; }
        /// <summary>"windows" (when null), "console" or "both".</summary>
        public string? Target { get; set; }
        public string? Icon { get; set; }
        /// <summary>Writes the uninstall registry entry at install time.</summary>
        public bool Register { get; set; }
        public InstallationConfig? Installation { get; set; }
        public List<StepConfig> Steps { get; set; } = new List<StepConfig>();
        public List<StepConfig>? UninstallSteps { get; set; }
        public List<ContentItem> Content { get; set; } = new List<ContentItem>();
        public ShortcutConfig? Shortcut { get; set; }
        public SigningConfig? Signing { get; set; }
        /// <summary>Logical resource name to source file, embedded as WRES.</summary>
        public Dictionary<string, string>? Resources { get; set; }
        public List<string>? Plugins { get; set; }
        public List<string>? AllowedLanguages { get; set; }
        /// <summary>Language code to (key to text); adds or overrides the built-in strings.</summary>
        public Dictionary<string, Dictionary<string, string>>? Translations { get; set; }
        public UpdaterConfig? Updater { get; set; }
        public AppearanceConfig? Appearance { get; set; }
    }

    public class InstallationConfig
    {
        /// <summary>"local" (per user, %localappdata%) or "system" (%programfiles%).</summary>
        public string Type { get; set; } = "local";
        /// <summary>Folder under the root, or a rooted folder; "%appname%" when empty.</summary>
        public string? Dir { get; set; }
        public bool AllowCustomDir { get; set; }
        /// <summary>Bytes needed; zero or less means computed from the content.</summary>
        public long RequiredSpace { get; set; }
    }

    /// <summary>
    /// One piece of content: "file", "dir", "zip" (unpacked at install), or "external-file",
    /// "external-dir", "external-zip" (read from beside the installer at install time).
    /// </summary>
    public class ContentItem
    {
        public string Type { get; set; } = "file";
        public string Source { get; set; } = string.Empty;
        /// <summary>Relative to the installation folder: the file's path for file items, the folder otherwise.</summary>
        public string? Destination { get; set; }
    }

    /// <summary>
    /// A pipeline entry: the step or script name and its own settings.
    /// </summary>
    public class StepConfig
    {
        public string Name { get; set; } = string.Empty;
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
    }

    public class ShortcutConfig
    {
        public ShortcutEntry? Desktop { get; set; }
        public ShortcutEntry? Menu { get; set; }
    }

    public class ShortcutEntry
    {
        /// <summary>The installed file the shortcut opens, relative to the installation folder.</summary>
        public string? Destination { get; set; }
        /// <summary>Whether the shortcut is offered checked.</summary>
        public bool? Default { get; set; }
    }

    public class SigningConfig
    {
        public string? SignCommand { get; set; }
        public string? Thumbprint { get; set; }
        public string? CertificatePath { get; set; }
        public string? CertificatePassword { get; set; }
        public string? StoreName { get; set; }
        public string? StoreLocation { get; set; }
        public string? TimestampUrl { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public bool IsConfigured =>
            !string.IsNullOrWhiteSpace(SignCommand) ||
            !string.IsNullOrWhiteSpace(Thumbprint) ||
            !string.IsNullOrWhiteSpace(CertificatePath);
    }

    public class UpdaterConfig
    {
        /// <summary>The update feed: a small JSON with the newest version and the installer's URL.</summary>
        public string? Url { get; set; }
        /// <summary>The program to start after the check, relative to the installation folder.</summary>
        public string? Run { get; set; }
        public string? Title { get; set; }
        public string? WindowTitle { get; set; }
    }

    public class AppearanceConfig
    {
        public bool ShowNavigation { get; set; } = true;
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
