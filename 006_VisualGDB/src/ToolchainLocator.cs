/*
 * Builds, on construction, a map from toolchain directory to loaded toolchain. Sources are read in
 * a fixed order: fixed registry entries under the current user and the local machine (plus the
 * 32-bit view in a 64-bit process), then third-party registry entries, then loaders from an XML
 * file that find toolchains by walking registry paths with wildcards and by running detection
 * rules. A directory already in the map is never loaded again, so earlier sources win. Most
 * failures are swallowed or only logged, so the map keeps whatever loaded before the error.
 */
using BSPEngine;
using Microsoft.Win32;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

class ToolchainLocator
{
    /// <summary>
    /// Keys are compared ignoring case, so the same folder written with different casing is one
    /// entry.
    /// </summary>
    public Dictionary<string, LoadedToolchain> ToolchainsByDirectory = new Dictionary<string, LoadedToolchain>(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Each value name under the ThirdPartyToolchains key describes one toolchain, and that name
    /// replaces the loaded toolchain's ID. A failing entry is skipped without stopping the others.
    /// </summary>
    void LoadThirdPartyToolchains()
    {
        try
        {
            var key = HostHelpers.OpenKernelRegistryKey("ThirdPartyToolchains", false);
            if (key != null)
            {
                foreach (var v in key.GetValueNames())
                {
                    try
                    {
                        var tpKey = new BSPEngine.ToolchainSource.ThirdPartyRegistryKey(key, v);
                        if (tpKey.IsValid)
                        {
                            if (ToolchainsByDirectory.ContainsKey(tpKey.Directory))
                                continue;
                            var t = LoadedToolchain.Load(tpKey, null);
                            if (t != null)
                            {
                                t.Toolchain.ToolchainID = v;
                                ToolchainsByDirectory[tpKey.Directory] = t;
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// s is the registry value found. It is cut by PathDetectionKeyStrip trailing components, then
    /// PathDetectionSuffix is appended, and it is kept only if ValidityTestFile exists there. For
    /// example, C:\t\gcc\bin\gcc.exe with a strip of 2 gives C:\t\gcc. outerPath holds the key's
    /// path components, used later by $$REGPATH versions.
    /// </summary>
    static void AddAutoDetectedEntry(RegistryKey key, ToolchainLoader t, string s, List<ToolchainSource> list, string[] outerPath)
    {
        if (s == null)
            return;
        for (int i = 0; i < t.PathDetectionKeyStrip; i++)
            s = System.IO.Path.GetDirectoryName(s);
        if (!string.IsNullOrEmpty(t.PathDetectionSuffix))
            s = System.IO.Path.Combine(s, t.PathDetectionSuffix);

        if (t.ValidityTestFile != null && !System.IO.File.Exists(System.IO.Path.Combine(s, t.ValidityTestFile)))
            return;

        list.Add(new ToolchainSource.AutoDetected(s.TrimEnd('\\'), outerPath, key.ToString()));
    }

    /// <summary>
    /// Walks path recursively from index. Each component is a literal subkey name or a wildcard
    /// pattern matched against all subkey names. The last component names a value instead, with "@"
    /// meaning the default value. A missing subkey arrives as null and ends that branch.
    /// </summary>
    static void CheckRegistryKey(RegistryKey key, ToolchainLoader t, string[] path, int index, List<ToolchainSource> list)
    {
        if (key == null)
            return;
        try
        {
            string component = path[index];
            if (index == path.Length - 1)
            {
                if (component.IndexOfAny(new[] { '*', '?' }) == -1)
                    AddAutoDetectedEntry(key, t, key.GetValue((component == "@") ? null : component) as string, list, key.ToString().Split('\\'));
                else
                {
                    var regex = GlobPattern.ToGlobRegex(component, true);
                    foreach (var v in key.GetValueNames())
                        if (regex.IsMatch(v))
                            AddAutoDetectedEntry(key, t, key.GetValue(v) as string, list, key.ToString().Split('\\'));
                }
            }
            else
            {
                if (component.IndexOfAny(new[] { '*', '?' }) == -1)
                    CheckRegistryKey(key.OpenSubKey(component), t, path, index + 1, list);
                else
                {
                    var regex = GlobPattern.ToGlobRegex(component, true);
                    foreach (var subKey in key.GetSubKeyNames())
                        if (regex.IsMatch(subKey))
                            CheckRegistryKey(key.OpenSubKey(subKey), t, path, index + 1, list);
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Searches the current-user and local-machine hives, then the other registry view. A 32-bit
    /// process uses the 64-bit view from HostHelpers. A 64-bit process rewrites SOFTWARE\X\Y to
    /// SOFTWARE\WOW6432Node\X\Y under the local machine. Results from the detection rules are added
    /// last.
    /// </summary>
    static ToolchainSource[] GetAutoDetectedToolchainPaths(ToolchainLoader t)
    {
        var list = new List<ToolchainSource>();
        if (t != null && t.PathDetectionKey != null)
        {
            var path = t.PathDetectionKey.Split('\\');
            try
            {
                CheckRegistryKey(Registry.CurrentUser, t, path, 0, list);
                CheckRegistryKey(Registry.LocalMachine, t, path, 0, list);
            }
            catch (Exception ex)
            {
                Logger.Instance.ForwardException(ex, "failed to lookup the " + t?.ToolchainID + " toolchain");
            }

            try
            {
                RegistryKey localMachineView = null;
                string[] convertedPath = path;
                if (IntPtr.Size == 4)
                    localMachineView = HostHelpers.GetRegistry64View();
                else if (path.Length > 0 && path[0].ToUpper() == "SOFTWARE")
                {
                    convertedPath = (path.Take(1).AppendSlow("WOW6432Node").Concat(path.Skip(1))).ToArray();
                    localMachineView = Registry.LocalMachine;
                }

                if(localMachineView != null)
                    CheckRegistryKey(localMachineView, t, convertedPath, 0, list);
            }
            catch (Exception ex)
            {
                Logger.Instance.ForwardException(ex, "failed to lookup the " + t?.ToolchainID + " toolchain");
            }
        }

        foreach (var rule in t.AutoDetectionRules.EnsureNotNull())
        {
            try
            {
                foreach (var match in rule.Detect())
                    list.Add(new ToolchainSource.AutoDetectedAdvanced(match, rule));
            }
            catch (Exception ex)
            {
                Logger.Instance.ForwardException(ex, "failed to lookup the " + t?.ToolchainID + " toolchain");
            }
        }

        // Drops later entries that share a Directory with an earlier one, keeping the first.
        return list.Distinct(new DirectoryComparer()).ToArray();
    }

    private class DirectoryComparer : IEqualityComparer<ToolchainSource>
    {
        public bool Equals(ToolchainSource x, ToolchainSource y)
        {
            return x.Directory.Equals(y.Directory);
        }

        public int GetHashCode(ToolchainSource obj)
        {
            return obj.Directory.GetHashCode();
        }
    }

    /// <summary>
    /// Reads the values of a fixed GNUToolchains key under SOFTWARE, or under SOFTWARE\WOW6432Node
    /// when wow is set. The value name's prefix selects embedded, Linux or Windows; any other name
    /// is ignored.
    /// </summary>
    void LoadKey(RegistryKey key, bool wow = false)
    {
        try
        {
            var arch = key.OpenSubKey("SOFTWARE\\" + (wow ? "WOW6432Node\\" : "") + "Dravidor\\GNUToolchains", false);
            if (arch == null)
                return;
            foreach (string subKey in arch.GetValueNames())
            {
                LoadedToolchain t;
                ToolchainType type;
                if (subKey.StartsWith("SysGCC-"))
                    type = ToolchainType.Embedded;
                else if (subKey.StartsWith("SysLinGCC-"))
                    type = ToolchainType.Linux;
                else if (subKey.StartsWith("SysWinGCC-"))
                    type = ToolchainType.Windows;
                else
                    continue;

                var layout = new ToolchainSource.RegistryKey(arch, subKey);
                if (!layout.IsValid || ToolchainsByDirectory.ContainsKey(layout.Directory))
                    continue;

                try
                {
                    t = LoadedToolchain.Load(layout, null);
                    if (t != null)
                    {
                        // The type taken from the name replaces the loaded one when that is
                        // Unknown, and always for the Linux prefix.
                        if (t.Toolchain.ToolchainType == ToolchainType.Unknown || type == ToolchainType.Linux)  //Depending on the architecture, some toolchains might be reported as generic Windows toolchains
                            t.Toolchain.ToolchainType = type;
                        ToolchainsByDirectory[layout.Directory] = t;
                        Logger.Instance.WriteLine($"Loaded a {t.Toolchain.ToolchainType} toolchain in {layout.Directory} from registry ({arch}\\{subKey})");
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The order of these calls sets priority, since each step skips directories already loaded.
    /// </summary>
    public ToolchainLocator(string toolchainLoaderFile)
    {
        var foundToolchains = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        var knownLoaders = new Dictionary<string, bool>();
        LoadKey(Registry.CurrentUser);
        LoadKey(Registry.LocalMachine);
        if (IntPtr.Size == 8)
            LoadKey(Registry.LocalMachine, true);
        LoadThirdPartyToolchains();

        // A loader whose ID already appears among the loaded toolchains is not auto-detected
        // again.
        foreach(var l in ToolchainsByDirectory.Values)
            if(l?.Toolchain?.ToolchainID != null)
                knownLoaders[l.Toolchain.ToolchainID] = true;

        if (toolchainLoaderFile != null)
        {
            try
            {
                // The whole loader loop sits in one try, so a bad file or an exception outside the
                // inner handlers silently stops the remaining loaders.
                var loader = XmlTools.LoadObject<ToolchainLoader[]>(toolchainLoaderFile);
                // For example, a file named arm-none-eabi-gcc-10.3.1.exe yields version 10.3.1.
                var gccVersionRex = new Regex(".*gcc-([0-9\\.]+).exe$");
                var gdbVersionRex = new Regex(".*gdb-([0-9\\.]+).exe$");
                foreach (var t in loader)
                {
                    if (knownLoaders.ContainsKey(t.ToolchainID))
                        continue;   //Only detect a particular loader once

                    var allDetected = GetAutoDetectedToolchainPaths(t);

                    foreach (var current in allDetected.EnsureNotNull())
                        if (current?.IsValid == true)
                            if (!foundToolchains.Contains(current.Directory) && !ToolchainsByDirectory.ContainsKey(current.Directory))
                            {
                                // Only loaders that are a Toolchain get version detection. They
                                // are cloned first, so versions found in one directory do not leak
                                // into the shared loader.
                                var effectiveLoader = t as Toolchain;
                                if (effectiveLoader != null)
                                {
                                    effectiveLoader = effectiveLoader.ShallowClone();
                                    try
                                    {
                                        var cl = System.IO.Directory.GetFiles(System.IO.Path.Combine(current.Directory, effectiveLoader.BinaryDirectory));
                                        // The "$$REGPATH:-N$$" form takes the Nth component from
                                        // the end of the registry path where the toolchain was
                                        // found. For HKEY_LOCAL_MACHINE\SOFTWARE\X\12.1 with -1,
                                        // the index is 4-1=3, giving 12.1; a null result from
                                        // TryGet becomes "unknown". A non-negative or non-numeric
                                        // offset leaves the string as is.
                                        if (effectiveLoader.GCCVersion.StartsWith("$$REGPATH:"))
                                        {
                                            if (int.TryParse(effectiveLoader.GCCVersion.Substring("$$REGPATH:".Length).Trim('$'), out var offset) && offset < 0)
                                            {
                                                if (current is ToolchainSource.AutoDetected ad && ad.RegistryPathComponents != null)
                                                    effectiveLoader.GCCVersion = ad.RegistryPathComponents.TryGet(ad.RegistryPathComponents.Length + offset) ?? "unknown";
                                            }
                                        }
                                        else
                                        {
                                            // Scans the binary folder's file names, and for each
                                            // of gcc and gdb the last matching file wins.
                                            foreach (var c in cl)
                                            {
                                                var m = gccVersionRex.Match(c);
                                                if (m.Success)
                                                {
                                                    effectiveLoader.GCCVersion = m.Groups[1].Value;
                                                }
                                                else if ((m = gdbVersionRex.Match(c)).Success)
                                                {
                                                    effectiveLoader.GDBVersion = m.Groups[1].Value;
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Instance.ForwardException(ex, "failed to detect GCC version for " + current.Directory);
                                    }
                                }

                                // effectiveLoader is null for loaders that are not a Toolchain.
                                var l = LoadedToolchain.Load(current, effectiveLoader);
                                if (l != null)
                                {
                                    Logger.Instance.WriteLine("Found a " + (l.Toolchain?.ToolchainName ?? t.ToolchainID) + " toolchain in " + current.Directory);
                                    ToolchainsByDirectory[current.Directory] = l;
                                }
                            }
                }
            }
            catch
            {
            }
        }
    }
}
