using System;
using System.Collections.Generic;
using System.Reflection;

namespace Winstaller.Core.Plugins
{
    public static class InterfaceFinder
    {
        public static void EnsureAssemblyResolver() { throw new NotImplementedException(); }
        public static List<Type> FindImplementations<T>(Assembly assembly) { throw new NotImplementedException(); }
    }
}
