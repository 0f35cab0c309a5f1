using System;
using System.Runtime.InteropServices;

namespace Winstaller.Core
{
    public static class SessionEnvironment
    {
        private const int AttachParentProcess = -1;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AttachConsole(int processId);

        private static bool IsWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

        /// <summary>
        /// True when a window can be shown: an interactive, non-SSH session; outside Windows a
        /// display (DISPLAY or WAYLAND_DISPLAY) is required instead of Environment.UserInteractive,
        /// which Mono always reports as false.
        /// </summary>
        public static bool CanInteractWithDesktop()
        {
            bool ssh = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CONNECTION")) ||
                       !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_CLIENT")) ||
                       !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SSH_TTY"));
            if (ssh) return false;
            if (IsWindows) return Environment.UserInteractive;
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")) ||
                   !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WAYLAND_DISPLAY"));
        }

        /// <summary>Writes the line to stderr; a Windows GUI exe first attaches to its parent's console.</summary>
        public static void WriteConsoleError(string message)
        {
            if (IsWindows)
            {
                try
                {
                    AttachConsole(AttachParentProcess);
                }
                catch (Exception)
                {
                    // No parent console: the line goes wherever stderr points.
                }
            }
            Console.Error.WriteLine(message);
        }
    }
}
