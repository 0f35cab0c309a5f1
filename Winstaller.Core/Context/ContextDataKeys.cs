namespace Winstaller.Core.Context
{
    /// <summary>
    /// Keys of IInstallerContext.Data that the start, the steps and their views share.
    /// </summary>
    public static class ContextDataKeys
    {
        public const string ElevationAllow = "Elevation.Allow";
        public const string InstallationDir = "Config.Installation.Dir";
        public const string InstallationType = "Installation.Type";
        public const string ShortcutDesktop = "Shortcut.Desktop";
        public const string ShortcutStartMenu = "Shortcut.StartMenu";
        public const string LicenseAccepted = "License.Accepted";
    }
}
