/*
 * Answers questions about the machine and the process: where the desktop and Start Menu program
 * folders are, which file is the running installer, and whether the user has administrator rights.
 * Folder lookups try a PathVariableResolver token first and fall back to a path built from
 * Environment special folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace Winstaller.Core.Services
{
    public class EnvironmentService
    {
        public string GetDesktopFolder(bool machineWide)
        {
            string token = machineWide ? "%commondesktopdirectory%" : "%desktop%";
            string resolved = new PathVariableResolver().Resolve(token);
            // A result still holding '%' is taken as unresolved, and the Desktop folder under the
            // user profile is used instead.
            return resolved.Contains("%")
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop")
                : resolved;
        }

        public string GetProgramsFolder(bool machineWide)
        {
            string token = machineWide ? "%commonprograms%" : "%programs%";
            string resolved = new PathVariableResolver().Resolve(token);
            if (!resolved.Contains("%")) return resolved;

            // Fallback builds the Start Menu Programs path under the shared or per-user
            // application data folder.
            string appData = Environment.GetFolderPath(machineWide
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Microsoft", "Windows", "Start Menu", "Programs");
        }

        /// <summary>Path of the running installer (the entry assembly's location).</summary>
        public string GetInstallerPath()
        {
            // Under Mono the process's main module is the runtime, so the entry assembly comes first.
            string? location = Assembly.GetEntryAssembly()?.Location;
            if (!string.IsNullOrEmpty(location)) return location!;
            return Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
        }

        public bool IsAdministrator()
        {
            // Outside Windows NT the check is only whether the user name is root.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return Environment.UserName == "root";
            }
            try
            {
                var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception)
            {
                // If reading the identity or checking the role throws, the user is treated as not
                // an administrator.
                return false;
            }
        }
    }
}
