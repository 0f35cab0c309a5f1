using System;
using Winstaller.Core.Interfaces;

namespace Winstaller.Core.Services
{
    public class NameNormalizer : INameNormalizer
    {
        public static string Normalize(string name) { throw new NotImplementedException(); }
    }
}
