using System;

namespace Winstaller.Core
{
    public static class SessionEnvironment
    {
        public static bool CanInteractWithDesktop() { throw new NotImplementedException(); }
        public static void WriteConsoleError(string message) { throw new NotImplementedException(); }
    }
}
