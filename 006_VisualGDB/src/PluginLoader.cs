/*
 * Finds RTOS profiles and live-watch plugin descriptions by scanning for XML files one directory
 * level below two base folders, and does this once, when the static fields are first initialized.
 * Callers pass the set of symbol names found in the target and a machine ID. Each profile or
 * plugin is filtered against them. The best RTOS profile is chosen by priority. Each matching
 * live-watch plugin is instantiated from its own assembly by reflection.
 */
using BSPEngine;
using MeldeTia.Tools;
using LanlaLix.Logic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using VisualGDBExtensibility.LiveWatch;

internal class PluginLoader
{
    /// <summary>
    /// Each immediate subdirectory of a base folder that holds fileName becomes one profile, with
    /// BaseDirectory set to that subdirectory.
    /// </summary>
    private static TProfile[] LoadProfiles<TProfile>(string subdirectory, string fileName) where TProfile : ProfileWithBaseDir
    {
        List<TProfile> result = new List<TProfile>();
        try
        {
            // The folder next to the executing assembly is scanned before the data directory, and
            // both are scanned, so a profile present in both is returned twice.
            foreach (string baseDir in new string[] { Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), subdirectory), Path.Combine(HostHelpers.UnnormalizedDataDirectory, subdirectory) })
            {
                if (Directory.Exists(baseDir))
                {
                    foreach (string dir in Directory.GetDirectories(baseDir))
                    {
                        string file = Path.Combine(dir, fileName);
                        if (File.Exists(file))
                        {
                            // A file that fails to deserialize is logged and skipped, and the
                            // remaining subdirectories are still scanned.
                            try
                            {
                                TProfile profile = XmlTools.LoadObject<TProfile>(file, new Type[0]);
                                profile.BaseDirectory = dir;
                                result.Add(profile);
                            }
                            catch (Exception ex)
                            {
                                Logger.Log3.Report(ex, "failed to load embedded plugin from " + dir);
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Log3.Report(ex, "failed to load embedded plugins");
        }
        return result.ToArray();
    }

    private static EmbeddedRTOSProfile[] LoadRTOSProfiles()
    {
        return LoadProfiles<EmbeddedRTOSProfile>("RTOSProfiles", "RTOS.xml");
    }

    private static LiveWatchPlugin[] LoadLiveWatchPlugins()
    {
        return LoadProfiles<LiveWatchPlugin>("LiveWatchPlugins", "plugin.xml");
    }

    /// <summary>
    /// Returns the compatible profile with the highest AutoDetectPriority, or null if none match.
    /// OrderByDescending is stable, so on equal priority the profile loaded first wins.
    /// </summary>
    public static EmbeddedRTOSProfile FindBestRtosProfile(HashSet<string> availableSymbols, int machineId)
    {
        return _RTOSProfiles
            .Where(p => IsProfileCompatible(p, availableSymbols, machineId))
            .OrderByDescending(p => p.AutoDetectPriority)
            .FirstOrDefault();
    }

    private static bool IsProfileCompatible(EmbeddedRTOSProfile profile, HashSet<string> availableSymbols, int machineId)
    {
        // A profile that declares no required symbols is never auto-detected.
        if (profile.RequiredSymbols == null)
            return false;

        if (profile.SupportedMachineIDs != null && !profile.SupportedMachineIDs.Contains(machineId))
            return false;

        foreach (ELFSymbolReference symbol in profile.RequiredSymbols)
        {
            // A name such as "A|B" is satisfied when either A or B is present. A plain name must
            // be present exactly.
            if (symbol.SymbolName.Contains("|"))
            {
                if (!symbol.SymbolName.Split(new char[] { '|' }).Any(availableSymbols.Contains))
                    return false;
            }
            else if (!availableSymbols.Contains(symbol.SymbolName))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Each call constructs new plugin instances. A missing module, a missing type or a missing
    /// parameterless constructor throws inside the try, so only that plugin is logged and skipped.
    /// </summary>
    public static ILiveWatchPlugin[] CreateLiveWatchPlugins(HashSet<string> availableSymbols, int machineId)
    {
        List<ILiveWatchPlugin> result = new List<ILiveWatchPlugin>();
        foreach (LiveWatchPlugin plugin in _LiveWatchPlugins)
        {
            if (IsPluginCompatible(plugin, availableSymbols, machineId))
            {
                try
                {
                    ProjectContext4.EnsureAssembliesLoaded();
                    Assembly assembly = Assembly.LoadFile(Path.Combine(plugin.BaseDirectory, plugin.PluginModule));
                    Type type = assembly.GetType(plugin.PluginClass);
                    ILiveWatchPlugin instance = (ILiveWatchPlugin)type.GetConstructor(new Type[0]).Invoke(new object[0]);
                    if (instance != null)
                        result.Add(instance);
                }
                catch (Exception ex)
                {
                    Logger.Log3.Report(ex, "failed to load plugin for " + plugin.UniqueID);
                }
            }
        }
        return result.ToArray();
    }

    private static bool IsPluginCompatible(LiveWatchPlugin plugin, HashSet<string> availableSymbols, int machineId)
    {
        // Unlike RTOS profiles, a plugin with no required symbols passes. It is excluded only by a
        // machine ID mismatch, a missing required symbol or a present incompatible symbol.
        if (plugin.SupportedMachineIDs != null && !plugin.SupportedMachineIDs.Contains(machineId))
            return false;

        foreach (string symbol in plugin.RequiredSymbols.EnsureNotNull())
        {
            if (!availableSymbols.Contains(symbol))
                return false;
        }

        foreach (string symbol in plugin.IncompatibleSymbols.EnsureNotNull())
        {
            if (availableSymbols.Contains(symbol))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Filled on first use of the class and never refreshed, so profiles added to disk later are
    /// not seen until the process restarts.
    /// </summary>
    private static EmbeddedRTOSProfile[] _RTOSProfiles = LoadRTOSProfiles();
    private static LiveWatchPlugin[] _LiveWatchPlugins = LoadLiveWatchPlugins();
}
