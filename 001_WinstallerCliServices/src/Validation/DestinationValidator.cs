using System;
using System.Collections.Generic;

namespace Winstaller.Cli.Validation
{
    public static class DestinationValidator
    {
        public static void Validate(string destination, string fieldLabel, string contentType, List<string> errors) { throw new NotImplementedException(); }
    }
}
