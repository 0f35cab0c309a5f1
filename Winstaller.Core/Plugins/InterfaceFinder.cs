using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Winstaller.Core.Plugins
{
    /// <summary>
    /// Finds the step and script types of a plugin assembly.
    /// </summary>
    public static class InterfaceFinder
    {
        private static readonly object Sync = new object();
        private static bool _resolverRegistered;

        /// <summary>
        /// Registers, once, a resolver that answers an assembly request with an already loaded
        /// assembly of the same simple name. A plugin's reference to Winstaller.Sdk then binds to
        /// the host's copy, even when that copy was loaded from an embedded resource.
        /// </summary>
        public static void EnsureAssemblyResolver()
        {
            lock (Sync)
            {
                if (_resolverRegistered)
                {
                    return;
                }

                AppDomain.CurrentDomain.AssemblyResolve += ResolveLoadedAssembly;
                _resolverRegistered = true;
            }
        }

        private static Assembly? ResolveLoadedAssembly(object? sender, ResolveEventArgs args)
        {
            string simpleName = new AssemblyName(args.Name).Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Concrete classes of <paramref name="assembly"/> assignable to <typeparamref name="T"/>,
        /// public or not. When some types fail to load, the ones that did load are searched.
        /// </summary>
        public static List<Type> FindImplementations<T>(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            return types
                .Where(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t))
                .ToList();
        }
    }
}
