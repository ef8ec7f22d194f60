/*
 * Finds Cygwin installations and turns a root folder into a ToolchainDefinition. Roots come from
 * HKLM registry values read in both the 32-bit and 64-bit views through the nested NativeRegistry
 * P/Invoke helper. Building a definition looks up the tools in the root's bin folder and rejects
 * Cygwin symlink stub files. For the compilers and the debugger, it falls back to versioned names
 * such as gcc-4.exe. When the user picks a file, FindToolchain maps it back to the installation
 * root, and GetDefinition passes that root to CreateToolchainAt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;
using VisualGDB.Wizard.Toolchains;
using System.IO;
using MeldeTia.Tools;

class CygwinLocator : IToolchainProvider2
{
    /// <summary>
    /// The part after the bar lists cygwin.bat and bash.exe, the two kinds of file that
    /// FindToolchain maps back to an installation root.
    /// </summary>
    public string Name
    {
        get { return "Cygwin files|cygwin.bat;bash.exe"; }
    }

    public string Id
    {
        get { return "Locate a Cygwin installation"; }
    }

    public string Version
    {
        get { return "Cygwin"; }
    }

    /// <summary>
    /// Collects root folders from HKLM in both registry views: pass 0 opens the 32-bit view and
    /// pass 1 the 64-bit view. A root counts only if its bin subfolder exists, and the
    /// case-insensitive set keeps a single entry when both views name the same folder in different
    /// case.
    /// </summary>
    public static HashSet<string> FindInstallRoots()
    {
        HashSet<string> locations = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);

        for (int registryView = 0; registryView < 2; registryView++)
        {
            // A missing setup key makes ReadRegistryKey throw; catching it here still lets the
            // Installations lookup run.
            try
            {
                string rootdir = NativeRegistry.ReadRegistryKey("SOFTWARE\\Cygwin\\setup", registryView > 0).GetOrDefault("rootdir") as string;
                if (rootdir != null && Directory.Exists(rootdir + "\\bin"))
                    locations.Add(rootdir);
            }
            catch { }

            try
            {
                var installations = NativeRegistry.ReadRegistryKey("SOFTWARE\\Cygwin\\Installations", registryView > 0);
                foreach (var kv in installations)
                {
                    try
                    {
                        string value = kv.Value as string;
                        if (value == null)
                            continue;
                        // Strips the four-character \??\ prefix that some values carry, so
                        // \??\C:\cygwin64 becomes C:\cygwin64.
                        if (value.StartsWith("\\??\\"))
                            value = value.Substring(4);
                        if (Directory.Exists(value + "\\bin"))
                            locations.Add(value);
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

        return locations;
    }

    /// <summary>
    /// Treats a file as a Cygwin symlink stub when it is shorter than 4096 bytes, is at least as
    /// long as the signature, and its first bytes read as the ASCII text !&lt;symlink&gt;. A
    /// missing file or any I/O error counts as not a stub.
    /// </summary>
    static bool IsCygwinSymlink(string path)
    {
        try
        {
            if (!File.Exists(path))
                return false;

            string signature = "!<symlink>";
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                if (stream.Length >= 4096 || stream.Length < signature.Length)
                    return false;

                byte[] header = new byte[signature.Length];
                stream.Read(header, 0, header.Length);
                if (Encoding.ASCII.GetString(header) == signature)
                    return true;
            }
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null both when FileLocator finds nothing and when the match is a symlink stub, so
    /// CreateToolchainAt can try versioned names instead of recording the stub.
    /// </summary>
    public static string FindExecutable(string directory, string fileName)
    {
        string path = FileLocator.FindExistingFile(directory, fileName);
        if (path == null)
            return null;
        if (IsCygwinSymlink(path))
            return null;
        return path;
    }

    /// <summary>
    /// Matches baseName-?.exe, which allows exactly one character after the hyphen, then sorts the
    /// names and takes the last one. With gcc-3.exe and gcc-4.exe present, it returns gcc-4.exe. An
    /// unreadable folder or no match gives null.
    /// </summary>
    static string FindVersionedExecutable(string baseName, string directory)
    {
        try
        {
            List<string> candidates = new List<string>(Directory.GetFiles(directory, baseName + "-?.exe"));
            candidates.Sort();
            if (candidates.Count > 0)
                return candidates[candidates.Count - 1];
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// A null root yields null, but a root without a bin folder throws, so callers must pass an
    /// existing installation.
    /// </summary>
    public static ToolchainDefinition CreateToolchainAt(string rootDir)
    {
        if (rootDir == null)
            return null;
        string binDir = rootDir + "\\bin";
        if (!Directory.Exists(binDir))
            throw new Exception(binDir + " does not exist!");

        var definition = new ToolchainDefinition(false)
        {
            Name = "Cygwin",
            Location = rootDir,
            GCC = FindExecutable(binDir, "gcc.exe"),
            GXX = FindExecutable(binDir, "g++.exe"),
            GDB = FindExecutable(binDir, "gdb.exe"),
            OBJCOPY = FindExecutable(binDir, "objcopy.exe"),
            AR = FindExecutable(binDir, "ar.exe"),
            Make = FindExecutable(binDir, "make.exe"),
            AdditionalPathDirectories = new string[] { rootDir + "\\bin" },
            RequireCtrlBreak = true
        };

        // Only GCC, GXX and GDB get the versioned fallback; OBJCOPY, AR and Make stay null if they
        // are absent or are stubs.
        if (definition.GCC == null)
            definition.GCC = FindVersionedExecutable("gcc", binDir);
        if (definition.GXX == null)
            definition.GXX = FindVersionedExecutable("g++", binDir);
        if (definition.GDB == null)
            definition.GDB = FindVersionedExecutable("gdb", binDir);

        // Trailing separators are trimmed, so C:\cygwin\ becomes C:\cygwin before it serves as the
        // local folder for absolute paths.
        definition.SourceDirMapping = new VisualGDBProjectHelpers.SourceDirMapping
        {
            PathStyle = VisualGDBProjectHelpers.GDBPathStyle.CygwinUnixSlash,
            LocalDirForAbsolutePaths = rootDir.TrimEnd('\\', '/')
        };
        return definition;
    }

    /// <summary>
    /// Picking cygwin.bat gives its own folder as the root. Any other file, such as bin\bash.exe,
    /// is taken to sit one level below the root, so two directory levels are removed.
    /// </summary>
    public ToolchainImportSource FindToolchain(string path)
    {
        if (Path.GetFileName(path).ToLower() == "cygwin.bat")
            return new ToolchainImportSource(Path.GetDirectoryName(path));
        return new ToolchainImportSource(Path.GetDirectoryName(Path.GetDirectoryName(path)));
    }

    public ToolchainDefinition GetDefinition(ToolchainImportSource source)
    {
        return CreateToolchainAt(source.Directory);
    }

    #region NativeRegistry
    /// <summary>
    /// Reads HKLM values through the Win32 registry API, choosing the 32-bit or 64-bit view
    /// explicitly and decoding each value according to its type.
    /// </summary>
    static class NativeRegistry
    {
        // File-local helpers:
        public static readonly IntPtr HkeyClassesRoot = new IntPtr(unchecked((int)0x80000000));
        public static readonly IntPtr HkeyCurrentUser = new IntPtr(unchecked((int)0x80000001));
        public static readonly IntPtr HkeyLocalMachine = new IntPtr(unchecked((int)0x80000002));
        public static readonly IntPtr HkeyUsers = new IntPtr(unchecked((int)0x80000003));
        public static readonly IntPtr HkeyPerformanceData = new IntPtr(unchecked((int)0x80000004));
        public static readonly IntPtr HkeyCurrentConfig = new IntPtr(unchecked((int)0x80000005));
        public static readonly IntPtr HkeyDynData = new IntPtr(unchecked((int)0x80000006));

        public const int KeyRead = 0x20019;      // Reading from registry
        public const int KeyWrite = 0x20006;
        public const int RegSz = 1;
        public const int RegExpandSz = 2;
        /// <summary>
        /// ReadRegistryKey ORs one of these two flags into the access mask to choose the view.
        /// </summary>
        public const int Wow64Key64 = 0x100; // Operates on 64-bit registry view
        public const int Wow64Key32 = 0x200; // Operates on 32-bit registry view

        public const int RegNone = 0; // No value type
        public const int RegSzAlt = 1; // Unicode nul terminated string
        public const int RegExpandSzAlt = 2; // Unicode nul terminated string // (with environment variable references)
        public const int RegBinary = 3; // Free form binary
        public const int RegDword = 4; // 32-bit number
        public const int RegDwordBigEndian = 5; // 32-bit number
        public const int RegLink = 6;
        public const int RegMultiSz = 7;
        public const int RegResourceList = 8;
        public const int RegResourceDescriptor = 9;
        public const int RegResourceRequirements = 10;
        public const int RegQword = 11; // 64-bit number

        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegOpenKeyExW")]
        static extern int RegOpenKeyEx(IntPtr hKey, [In]string lpSubKey, int ulOptions, int samDesired, out IntPtr hkResult);

        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode, EntryPoint = "RegQueryValueExW")]
        static extern int RegQueryValueEx(IntPtr hKey, [In]string lpValueName, IntPtr lpReserved, out int lpType, [Out]byte[] lpData, ref int lpcbData);

        [DllImport("Advapi32.dll", EntryPoint = "RegCloseKey")]
        static extern int RegCloseKey(IntPtr hKey);

        [DllImport("Advapi32.dll", SetLastError = true)]
        private static extern Int32 RegEnumValue(IntPtr hKey, UInt32 dwIndex, StringBuilder lpValueName, ref Int32 lpcbValueName,
            IntPtr mustBeZero, IntPtr lpType, IntPtr lpData, IntPtr lpcbData);

        static object RegGetValue(IntPtr hKey, string value)
        {
            return RegGetValue(hKey, value, null);
        }

        /// <summary>
        /// Starts with a 65000-byte buffer and doubles it each time the call reports
        /// ERROR_MORE_DATA, so a large value is retried at 130000 bytes, then 260000, and so on. A
        /// missing value returns defaultValue; any other error throws Win32Exception.
        /// </summary>
        static object RegGetValue(IntPtr hKey, string value, object defaultValue)
        {
            int pType = 0;
            int bufferSize = 65000;
            int cbData = bufferSize;
            byte[] pvData = new byte[bufferSize];

            int ret;
            while ((ret = RegQueryValueEx(hKey, value, IntPtr.Zero, out pType, pvData, ref cbData)) == 234 /*ERROR_MORE_DATA*/)
            {
                bufferSize *= 2;
                cbData = bufferSize;
                pvData = new byte[bufferSize];
            }

            if (ret == 2 /*ERROR_FILE_NOT_FOUND*/)
                return defaultValue;
            if (ret != 0)
                throw new Win32Exception(ret);

            switch (pType)
            {
                case RegNone:
                case RegBinary:
                    return pvData;
                case RegDword:
                    // DWORD bytes are little-endian, so 01 02 00 00 becomes 513; the big-endian
                    // case reverses the byte order.
                    return pvData[0] | (pvData[1] << 8) | (pvData[2] << 16) | (pvData[3] << 24);
                case RegDwordBigEndian:
                    return pvData[3] | (pvData[2] << 8) | (pvData[1] << 16) | (pvData[0] << 24);
                case RegQword:
                    // Each half is cast to uint so that a low half with its top bit set is not
                    // sign-extended over the high half when the two are combined.
                    uint l = unchecked((uint)(pvData[0] | (pvData[1] << 8) | (pvData[2] << 16) | (pvData[3] << 24)));
                    uint h = unchecked((uint)(pvData[4] | (pvData[5] << 8) | (pvData[6] << 16) | (pvData[7] << 24)));
                    return ((long)h << 32) | l;
                case RegSz:
                    // cbData counts bytes including the two-byte UTF-16 terminator, which is
                    // dropped to keep the NUL out of the string.
                    return Encoding.Unicode.GetString(pvData, 0, cbData - 2);
                case RegExpandSz:
                    // Expands %NAME% references against the current process environment.
                    return Environment.ExpandEnvironmentVariables(Encoding.Unicode.GetString(pvData, 0, cbData - 2));
                case RegMultiSz:
                    List<string> strings = new List<string>();
                    string str = Encoding.Unicode.GetString(pvData, 0, cbData - 2);

                    // Splits on NUL and stops at the first empty entry or at the end of the text:
                    // a\0bc\0 yields a and bc, and an empty string between two NULs ends the list
                    // early.
                    int offset = 0, lastNUl = str.IndexOf('\0', offset);
                    while (lastNUl > offset)
                    {
                        strings.Add(str.Substring(offset, lastNUl - offset));
                        offset = lastNUl + 1;
                        lastNUl = str.IndexOf('\0', offset);
                    }
                    return strings.ToArray();

                // Other types, such as REG_LINK or the resource lists, throw, which also aborts
                // ReadRegistryKey for the whole key.
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Opens keyName under HKLM read-only in the view chosen by useXP64Value (true for 64-bit,
        /// false for 32-bit) and throws Win32Exception if the key cannot be opened. Values are
        /// enumerated by index, at most 100, until RegEnumValue returns nonzero, which includes
        /// running out of values.
        /// </summary>
        public static Dictionary<string, object> ReadRegistryKey(string keyName, bool useXP64Value)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();

            IntPtr key;
            int ret;
            if ((ret = RegOpenKeyEx(HkeyLocalMachine, keyName, 0, KeyRead | (useXP64Value ? Wow64Key64 : Wow64Key32), out key)) != 0)
                throw new Win32Exception(ret);

            try
            {
                const int MAX_VALUE_LENGTH = 256;

                for (uint i = 0; i < 100; i++)
                {
                    StringBuilder valueName = new StringBuilder() { Capacity = MAX_VALUE_LENGTH };
                    // The name length goes in as the 256-character buffer capacity and comes back
                    // as the number of characters written, which then sets the builder's Length.
                    int valueNameLength = valueName.Capacity;
                    if ((ret = RegEnumValue(key, i, valueName, ref valueNameLength, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)) != 0)
                        break;
                    valueName.Length = valueNameLength;

                    // An exception from RegGetValue leaves both the loop and the method, losing
                    // every value already read; in FindInstallRoots this skips the whole key for
                    // that view.
                    result[valueName.ToString()] = RegGetValue(key, valueName.ToString());
                }
            }
            finally
            {
                // Closing the key in finally releases the handle on normal exit and on exceptions
                // alike.
                RegCloseKey(key);
            }
            return result;
        }
    }
    #endregion
}
