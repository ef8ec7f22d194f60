/*
 * Keeps a cache of assemblies keyed by simple name and answers the AppDomain's assembly-resolve
 * requests from it. RegisterAssembly stores an assembly and hooks the resolve handler on first
 * use. LoadAssemblyFromBaseDir loads a file that sits beside the executing assembly and registers
 * it. A request the cache cannot answer, if its name starts with the given prefix, falls back to a
 * DLL next to the host executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal static class AssemblyResolver
{
    public static void RegisterAssembly(Assembly a)
    {
        string nam = a.FullName;
        int idx = nam.IndexOf(',');
        if (idx == -1) return;

        nam = nam.Substring(0, idx);
        lock (loadedAssemblies)
        {
            // The handler is attached at most once because the check runs under the lock.
            // Registering the same simple name again replaces the earlier entry.
            if (!resolverInstalled) { AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve; resolverInstalled = true; }
            loadedAssemblies[nam] = a;
        }
    }

    public static void LoadAssemblyFromBaseDir(string asmName)
    {

        try
        {
            // No ".dll" is appended here, so asmName must include its extension. Any failure is
            // swallowed and nothing is registered.
            string asmFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), asmName);
            if (File.Exists(asmFile))
            {
                Assembly newasm = Assembly.LoadFrom(asmFile);
                RegisterAssembly(newasm);
            }
        }
        catch { }
    }
    static bool resolverInstalled;
    private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        int idx = args.Name.IndexOf(',');
        if (idx == -1) return null;
        string nam = args.Name.Substring(0, idx);

        lock (loadedAssemblies)
        {
            if (loadedAssemblies.TryGetValue(nam, out Assembly asm))
                return asm;
        }
        // The fallback file is the simple name plus ".dll" in the host executable's directory. It
        // is returned only if its own simple name matches the request. Otherwise null lets the
        // runtime go on to its normal failure.
        if (args.Name.StartsWith("DravidorWpfGUI"))
        {
            string asmDir = Path.GetDirectoryName(HostHelpers.ExecutablePath);

            try
            {
                string asmFile = Path.Combine(asmDir, nam + ".dll");
                if (File.Exists(asmFile))
                {
                    Assembly asm = Assembly.LoadFile(asmFile);
                    idx = asm.FullName.IndexOf(',');
                    if (idx != -1 && asm.FullName.Substring(0, idx) == nam)
                        return asm;
                }
            }
            catch { }
        }
        return null;
    }

    private static Dictionary<string, Assembly> loadedAssemblies = new Dictionary<string, Assembly>();
}
