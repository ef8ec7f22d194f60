/*
 * Finds the kernel debugging tools on disk and maps target architectures to toolchain
 * descriptions. The shared instance's constructor picks the tools directory, which is next to the
 * executable unless a KernelToolsDirectory setting names an existing directory, and then loads the
 * platform list from Platforms.xml in it. Lookups by ELF machine ID or by machine-name regex scan
 * that list in file order and return the first match. GetGdbPath turns the matching platform into
 * a gdb executable path, falling back to a shared multiarch gdb.
 */
using System;
using System.IO;
using VisualGDB.LinuxKernel;
using Microsoft.Win32;
using BSPEngine;

/// <summary>
/// Provides access to kernel debugging toolchain.
/// </summary>
class KernelToolsLocator
{
    /// <summary>
    /// The constructor runs during type initialization, so the settings and Platforms.xml are read
    /// once, when the class is first used.
    /// </summary>
    public static KernelToolsLocator Instance = new KernelToolsLocator();
    readonly string ToolDirectory;

    /// <summary>
    /// Never null after construction: a missing or unloadable Platforms.xml leaves an empty array,
    /// so the lookups simply return null.
    /// </summary>
    KernelToolPlatform[] Platforms;

    public KernelToolsLocator()
    {
        ToolDirectory = Path.Combine(Path.GetDirectoryName(HostHelpers.ExecutablePath), "KernelTools");

        RegistryStore settings = new RegistryStore("VisualKernel\\Settings");
        string strAlt = settings.GetValue("KernelToolsDirectory") as string;
        // A setting that points to a directory that no longer exists is ignored, and the default
        // directory next to the executable is kept.
        if (strAlt != null && Directory.Exists(strAlt))    // Allow overriding the KernelTools directory via settings
            ToolDirectory = strAlt;

        try
        {
            string strPlatforms = Path.Combine(ToolDirectory, "Platforms.xml");
            if (File.Exists(strPlatforms))
                Platforms = XmlTools.LoadObject<KernelToolPlatform[]>(strPlatforms);
            else
                Platforms = new KernelToolPlatform[0];
        }
        catch
        {
            // Load errors are swallowed here, so a bad Platforms.xml shows up later as GetGdbPath
            // throwing rather than as this constructor failing.
            Platforms = new KernelToolPlatform[0];
        }
    }

    public KernelToolPlatform FindPlatformByElfId(int id)
    {
        // If several entries share an ELF machine ID, only the first one in the file is ever
        // returned.
        foreach (KernelToolPlatform p in Platforms)
            if (p.ELFMachineID == id)
                return p;
        return null;
    }

    public KernelToolPlatform FindPlatformByMachineName(string strMachineName)
    {
        foreach (KernelToolPlatform p in Platforms)
            try
            {
                // An invalid pattern or a null machine name makes IsMatch throw; the catch skips
                // that entry, so the remaining platforms are still tried.
                if (p.MachineNameRegex != null && System.Text.RegularExpressions.Regex.IsMatch(strMachineName, p.MachineNameRegex))
                    return p;
            }
            catch {}
        return null;
    }

    public string GetGdbPath (int id, out string strGDBArchitecture)
    {
        KernelToolPlatform p = FindPlatformByElfId(id);
        if (p == null)
            throw new Exception("Cannot find a platform matching ELF machine ID of " + id.ToString() + ". Please contact support or edit your Platforms.xml file.");

        // GNUPrefix is joined directly to "gdb.exe", so it must carry its own trailing dash, e.g.
        // Subdirectory "arm" and prefix "arm-linux-gnueabi-" give
        // ToolDirectory\arm\arm-linux-gnueabi-gdb.exe.
        string strPath = string.Format("{0}\\{1}\\{2}gdb.exe", ToolDirectory, p.Subdirectory, p.GNUPrefix);
        if (!File.Exists(strPath))
        {
            string strAlt = Path.Combine(ToolDirectory, "gdb-multiarch.exe");
            if (File.Exists(strAlt))
                strPath = strAlt;
            else
                throw new FileNotFoundException("Missing " + strPath);
        }
        // This is still set when the multiarch fallback is used, so the caller can tell that gdb
        // which architecture to debug.
        strGDBArchitecture = p.GDBArchitecture;
        return strPath;

    }

    /// <summary>
    /// Directory containing LinuxKernelDebugHelper
    /// </summary>
    public string LinuxKernelDebugHelperPath
    {
        get
        {
            return Path.Combine(ToolDirectory, "Common\\LinuxKernelDebugHelper");
        }
    }

    /// <summary>
    /// Get path to KernelTools directory containing all required toolchains.
    /// </summary>
    public string ToolsDirectory
    {
        get
        {
            return ToolDirectory;
        }
    }

    /// <summary>
    /// Get path of xz.exe in the right KernelTools directory
    /// </summary>
    public string XzPath
    {
        get
        {
            return Path.Combine(ToolDirectory, "xz.exe");
        }
    }

    /// <summary>
    /// Get the path of the common subdirectory of KernelTools
    /// </summary>
    public string CommonPath
    {
        get
        {
            return Path.Combine(ToolDirectory, "common");
        }

    }

    public string KernelCompatHeaderPath
    {
        get
        {
            return Path.Combine(ToolDirectory, "common\\kernel_compat.h");
        }
    }
}
