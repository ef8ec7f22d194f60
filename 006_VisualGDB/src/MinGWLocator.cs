/*
 * Finds MinGW installations and builds a ToolchainDefinition for a root folder. Drive scanning
 * accepts only <drive>\MinGW folders that contain bin\mingw32-make.exe. A definition takes the
 * compilers, debugger and binutils from bin. Make is taken from bin or from an MSYS bin folder
 * under the root, that MSYS folder is added to the search path, and the root is paired with /mingw
 * for source mapping.
 */
using System;
using System.Collections.Generic;
using VisualGDB.Wizard.Toolchains;
using System.IO;

class MinGWLocator : IToolchainProvider2
{
    /// <summary>
    /// Checks only the root of each fixed drive, so C:\MinGW is found but D:\tools\MinGW is never
    /// examined. Any error while listing drives ends the scan with whatever was found so far.
    /// </summary>
    public static HashSet<string> FindDriveInstallations()
    {
        HashSet<string> locations = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType == DriveType.Fixed)
                {
                    string candidate = Path.Combine(drive.RootDirectory.FullName, "MinGW");
                    if (File.Exists(candidate + "\\bin\\mingw32-make.exe"))
                        locations.Add(candidate);
                }
            }
        }
        catch { }

        return locations;
    }

    /// <summary>
    /// Prefers mingw32-make.exe in bin, then make.exe in the MSYS bin folder under the root, which
    /// is the parent of binDirectory; returns null if neither exists and swallows any error.
    /// </summary>
    static string FindMake(string binDirectory)
    {
        try
        {
            string candidate = binDirectory + "\\mingw32-make.exe";
            if (File.Exists(candidate))
                return candidate;
        }
        catch{}

        try
        {
            string parent = FindMinGWCommandDir(Path.GetDirectoryName(binDirectory));
            if (parent != null)
            {
                string candidate = Path.Combine(parent, "make.exe");
                if (File.Exists(candidate))
                    return candidate;
            }
        }
        catch{}

        return null;
    }

    /// <summary>
    /// Returns the bin folder of the first msys subfolder that has one, in the order
    /// Directory.GetDirectories returns them (for example msys\1.0\bin); returns null if msys is
    /// absent or unreadable.
    /// </summary>
    static string FindMinGWCommandDir(string rootDir)
    {
        try
        {
            string path = Path.Combine(rootDir, "msys");
            if (!Directory.Exists(path))
                return null;

            foreach (string dir in Directory.GetDirectories(path))
            {
                string binDir = Path.Combine(dir, "bin");
                if (Directory.Exists(binDir))
                    return binDir;
            }
            return null;
        }
        catch { return null; }
    }

    public static ToolchainDefinition CreateToolchainAt(string rootDir)
    {
        if (rootDir == null)
            return null;
        string binDir = rootDir + "\\bin";
        if (!System.IO.Directory.Exists(binDir))
            throw new Exception(binDir + " does not exist!");

        var mingwcommandline = FindMinGWCommandDir (rootDir);
        // Without an MSYS bin folder, the fixed msys\1.0\bin path is still added to the search
        // path, whether or not it exists.
        if (mingwcommandline == null)
        {
            mingwcommandline = rootDir + @"\msys\1.0\bin" ;
        }
        var definition = new ToolchainDefinition(false)
        {
            Name = "MinGW",
            Location = rootDir,
            GCC = FileLocator.FindExistingFile(binDir, "gcc.exe"),
            GXX = FileLocator.FindExistingFile(binDir, "g++.exe"),
            GDB = FileLocator.FindExistingFile(binDir, "gdb.exe"),
            AR = FileLocator.FindExistingFile(binDir, "ar.exe"),
            OBJCOPY = FileLocator.FindExistingFile(binDir, "objcopy.exe"),
            Make = FindMake(binDir),
            AdditionalPathDirectories = new string[] { rootDir + "\\bin", mingwcommandline },
            SourceDirMapping = new VisualGDBProjectHelpers.SourceDirMapping
            {
                Directories = new List<VisualGDBProjectHelpers.SourceDirMappingEntry>(new[]
           {
                new VisualGDBProjectHelpers.SourceDirMappingEntry { LocalDir = rootDir, RemoteDir = "/mingw" }
            }),
                PathStyle = VisualGDBProjectHelpers.GDBPathStyle.MinGWUnixSlash
            }
        };
        return definition;
    }

    /// <summary>
    /// A file inside a bin folder gives that folder's parent as the root, so
    /// C:\MinGW\bin\mingw32-make.exe yields C:\MinGW; a file anywhere else yields its own folder.
    /// </summary>
    public ToolchainImportSource FindToolchain(string path)
    {
        string dir = Path.GetDirectoryName(path);
        if (Path.GetFileName(dir).ToLower() == "bin")
            dir = Path.GetDirectoryName(dir);
        return new ToolchainImportSource(dir);
    }

    public ToolchainDefinition GetDefinition(ToolchainImportSource source)
    {
        return CreateToolchainAt(source.Directory);
    }

    /// <summary>
    /// The pattern after the bar, mingw*.exe, matches files such as mingw32-make.exe, which
    /// FindToolchain maps to a root.
    /// </summary>
    public string Name
    {
        get { return "Mingw executables|mingw*.exe"; }
    }

    public string Id
    {
        get { return "Locate a MinGW binary directory"; }
    }

    public string Version
    {
        get { return "MinGW"; }
    }
}
