/*
 * Subscribes OnAssemblyResolve to the current AppDomain's AssemblyResolve event at most once,
 * guarded by a static flag, and reduces full assembly names to their simple name.
 */
namespace AssemblyResolution
{
    using System;
    using System.Collections;

    internal partial class AssemblyResolver
    {
        internal static void RegisterAssemblyResolver()
        {
            // Subscribing twice would run the handler twice for each failed load, so the handler
            // is added only once.
            if (!isRegistered)
            {
                isRegistered = true;
                AppDomain domain = AppDomain.CurrentDomain;
                // The runtime raises AssemblyResolve only after its normal probing fails to find
                // an assembly.
                domain.AssemblyResolve += new ResolveEventHandler(OnAssemblyResolve);
            }
        }

        private static string GetShortAssemblyName(string assemblyName)
        {
            string shortName = assemblyName.Trim();
            // Trimming happens before the split, so " MyLib , Version=1.0" keeps a trailing space
            // as "MyLib ".
            int commaIndex = shortName.IndexOf(',');
            if (commaIndex >= 0)
            {
                shortName = shortName.Substring(0, commaIndex);
            }
            return shortName;
        }

        public AssemblyResolver()
        {
        }

        private static Hashtable loadedAssemblies = new Hashtable();
        private static bool isRegistered = false;
    }
}
