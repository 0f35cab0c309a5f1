using System;
using System.Collections.Generic;

namespace Winstaller.Cli.Validation
{
    public static class VersionValidator
    {
        public static void Validate(string version, string fieldLabel, List<string> errors, bool allowPrerelease) { throw new NotImplementedException(); }
    }
}
