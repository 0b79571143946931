namespace AssemblyResolution
{
    using System;
    using System.IO;
    using System.Reflection;

    internal partial class AssemblyResolver
    {
        /// <summary>
        /// Resolves an assembly by its short name: one loaded before comes from loadedAssemblies;
        /// else the bytes of "short name.dll" from the entry assembly's manifest resources, or from
        /// the Addons folder beside the program. Null when there is none.
        /// </summary>
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            string shortName = GetShortAssemblyName(args.Name);
            lock (loadedAssemblies)
            {
                if (loadedAssemblies.Contains(shortName))
                {
                    return (Assembly)loadedAssemblies[shortName];
                }
                byte[] bytes = null;
                Assembly entry = Assembly.GetEntryAssembly();
                using (Stream st = entry?.GetManifestResourceStream(entry.GetName().Name + "." + shortName + ".dll"))
                {
                    if (st != null)
                    {
                        bytes = new byte[st.Length];
                        st.Read(bytes, 0, bytes.Length);
                    }
                }
                string file = AppDomain.CurrentDomain.BaseDirectory + "Addons\\" + shortName + ".dll";
                if (bytes == null && File.Exists(file))
                {
                    bytes = File.ReadAllBytes(file);
                }
                if (bytes == null)
                {
                    return null;
                }
                Assembly assembly = Assembly.Load(bytes);
                loadedAssemblies[shortName] = assembly;
                return assembly;
            }
        }
    }
}
