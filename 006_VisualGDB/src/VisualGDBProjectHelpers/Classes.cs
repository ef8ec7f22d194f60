/*
 * Holds the XML-serializable settings for a GDB-based debugging project: launch parameter
 * variants, a two-way source path mapper, and the project settings root that loads and saves
 * itself. SourceDirMapping converts paths between the GDB side and the Windows side. It tries
 * explicit Directories entries first, then the path-style rules for Cygwin, MinGW and WSL, and
 * finally WindowsSideTransformations, which apply only when the rewritten file exists.
 * VisualGDBProjectSettings.Load deserializes through one cached XmlSerializer under a lock, then
 * merges per-user build variables from a ".user" file named after the saved path and the current
 * user. SaveAs strips non-user mappings before writing, and Save depends on a path already set by
 * Load or SaveAs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using MeldeTia.Tools;

namespace VisualGDBProjectHelpers {
    public class GDBLaunchParametersNewInstanceBase : GDBLaunchParametersWithMainEXEAndOptionalGDBServer {
        public string ProgramArguments;

        public string WorkingDirectory;

        public string ProgramEnvironment;
        
        public GDBServerArgumentEscapingMode ArgumentEscapingMode;
    }
    
    public class GDBLaunchParametersNewInstance: GDBLaunchParametersNewInstanceBase
    {
        public string AlternateRemotePath = null;
    };

    public class GDBLaunchParametersAttach: GDBLaunchParametersWithMainEXEAndOptionalGDBServer {
        public AutoAttachMode AttachMode;

        public int AutoAttachPID;

        public string AutoAttachExecutable = null;
        
        public bool NoInitialStop = false;
    }

    public class GDBLaunchParametersGDBStub: GDBLaunchParametersWithMainEXE {
        public ZalmeZa.Commands.CommandLineAction GDBStubCommand;
        
        public int GDBServerPort;

        public CommonGDBServerSettings GDBServerSettings;

        /// <summary>
        /// Starts from base.Clone and then replaces the stub command and server settings with the
        /// results of their own Clone calls, or null when they are absent.
        /// </summary>
        public override GDBLaunchParameters Clone()
        {
            GDBLaunchParametersGDBStub result = (GDBLaunchParametersGDBStub)base.Clone();
            result.GDBStubCommand = GDBStubCommand != null ? GDBStubCommand.Clone() : null;
            result.GDBServerSettings = GDBServerSettings != null ? GDBServerSettings.Clone() : null;
            return result;
        }
    }

    public class GDBLaunchParametersCustom: GDBLaunchParameters
    {
        public string GDBArguments = null;

        public string GDBDirectory = null;

        public SessionStartMode SessionStartMode = SessionStartMode.AutoDetect;

        public CommonGDBServerSettings GDBServerSettings = null;

        public ZalmeZa.Commands.CommandLineAction GDBServerCommand = null;

        public string TargetSelectionCommand = null;

        public int AttachPID;

        /// <summary>
        /// A null action is replaced by a new default CommandLineAction, so the result takes that
        /// object's values. Unlike the field default of AutoDetect, the start mode here defaults to
        /// UsingRun.
        /// </summary>
        public static GDBLaunchParametersCustom FromCommandLineAction(ZalmeZa.Commands.CommandLineAction action, SessionStartMode startMode = SessionStartMode.UsingRun) {
            if (action == null)
                action = new ZalmeZa.Commands.CommandLineAction();

            return new GDBLaunchParametersCustom() { GDBExe = action.Command, GDBArguments = action.Arguments, GDBDirectory = action.WorkingDirectory, GDBEnvironment = action.Environment, SessionStartMode = startMode };
        }

        /// <summary>
        /// Maps the same four fields back into a CommandLineAction. SessionStartMode, the server
        /// settings and the other members are not carried over.
        /// </summary>
        public ZalmeZa.Commands.CommandLineAction BuildCommandLineAction() {
            return new ZalmeZa.Commands.CommandLineAction() { Command = GDBExe, Arguments = GDBArguments, WorkingDirectory = GDBDirectory, Environment = GDBEnvironment};
        }

        public override GDBLaunchParameters Clone()
        {
            GDBLaunchParametersCustom result = (GDBLaunchParametersCustom)base.Clone();
            result.GDBServerSettings = GDBServerSettings != null ? GDBServerSettings.Clone() : null;
            result.GDBServerCommand = GDBServerCommand != null ? GDBServerCommand.Clone() : null;

            return result;
        }
    }

    public class GDBLaunchParametersAndroid : GDBLaunchParameters
    {
    };

    public class GDBLaunchParametersPython : GDBLaunchParametersNewInstanceBase {
        public string PythonExecutable = null;

        public bool StepAndBreakpointSupport = false;

        public bool StopAtExceptions = false;

        public string DeployedScriptDirectory = null;

        public string PythonExeOnGDBMachine = null;

        public string PythonSymbolsOnGDBMachine = null;

        public string CoreDumpFile = null;

        public bool StopAtFirstPythonStatement = false;
    };

    public class SourceDirMappingEntry {
        public string RemoteDir = null;

        public string LocalDir = null;

        /// <summary>
        /// Every value other than User counts as implicit: DeleteImplicitMappings removes those
        /// entries, and the GDB-to-local lookup can skip SourceCache entries.
        /// </summary>
        public enum MappingSource {
            User,
            SourceCache,
            TransferCommand,
            Toolchain,
        }
        /// <summary>
        /// Not serialized, so every entry read from XML gets the default User source.
        /// </summary>
        [XmlIgnore]
        public MappingSource Source = MappingSource.User;

        /// <summary>
        /// When RemoteDir is empty or there is no variable manager, it is returned exactly as
        /// stored, with any trailing slash. Otherwise trailing slashes and backslashes are trimmed
        /// before macros are resolved, so "/home/src/" becomes "/home/src".
        /// </summary>
        public string GetRemoteDirNoTrailingSlash(VariableManager varMgr) {
            if (String.IsNullOrEmpty(RemoteDir) || varMgr == null)
                return RemoteDir;
            return varMgr.ResolveMacros(RemoteDir.TrimEnd(new char[] { '\\', '/' }));
        }

        /// <summary>
        /// Follows the same rules as GetRemoteDirNoTrailingSlash, applied to LocalDir: for example
        /// "C:\proj\" becomes "C:\proj" once a variable manager is given.
        /// </summary>
        public string GetLocalDirNoTrailingSlash(VariableManager varMgr) {
            if (String.IsNullOrEmpty(LocalDir) || varMgr == null)
                return LocalDir;
            return varMgr.ResolveMacros(LocalDir.TrimEnd(new char[] { '\\', '/' }));
        }

        public override string ToString() {
            return LocalDir + " => " + RemoteDir;
        }
    }

    public class SourceDirMapping {
        public GDBPathStyle PathStyle;

        public string LocalDirForAbsolutePaths = null;

        public string LocalDirForRelativePaths = null;

        /// <summary>
        /// Not serialized, so these transformations exist only for the lifetime of the object and
        /// must be added at run time.
        /// </summary>
        [XmlIgnore]
        public List<WindowsSideTransformation> WindowsSideTransformations = new List<WindowsSideTransformation>();

        /// <summary>
        /// MemberwiseClone copies the scalar fields, and both lists are rebuilt so that adding or
        /// removing entries on the copy leaves this instance unchanged. The entry objects
        /// themselves are shared.
        /// </summary>
        public SourceDirMapping Clone() {
            var result = (SourceDirMapping)this.MemberwiseClone();
            result.Directories = new List<SourceDirMappingEntry>(this.Directories);
            result.WindowsSideTransformations = new List<WindowsSideTransformation>(this.WindowsSideTransformations);
            return result;
        }

        /// <summary>
        /// The base entries come first and this instance's entries are appended after them. Because
        /// both lookups return the first prefix match, base entries win for overlapping prefixes. A
        /// non-default PathStyle and non-empty root directories from this instance override the
        /// base values. A null base yields a plain Clone.
        /// </summary>
        public SourceDirMapping CombineWithBase(SourceDirMapping baseMapping) {
            SourceDirMapping result = baseMapping?.Clone();
            if (result == null)
                return Clone();

            if (PathStyle != GDBPathStyle.Default)
                result.PathStyle = PathStyle;
            if (!String.IsNullOrEmpty(LocalDirForAbsolutePaths))
                result.LocalDirForAbsolutePaths = LocalDirForAbsolutePaths;
            if (!String.IsNullOrEmpty(LocalDirForRelativePaths))
                result.LocalDirForRelativePaths = LocalDirForRelativePaths;
            result.Directories.AddRange(this.Directories);
            result.WindowsSideTransformations.AddRange(this.WindowsSideTransformations);

            return result;
        }

        /// <summary>
        /// Order matters, because both conversion directions return the first entry whose prefix
        /// matches.
        /// </summary>
        public List<SourceDirMappingEntry> Directories = new List<SourceDirMappingEntry>();

        /// <summary>
        /// Conversion order: explicit entries, then the WSL mapping, then the failIfNotFound
        /// cutoff, then the Cygwin, MinGW and drive-letter heuristics, and finally the
        /// relative/absolute default roots. If nothing applies, the result is the input with
        /// forward slashes turned into backslashes.
        /// </summary>
        string GDBSourcePathToLocalSourcePathInner(string fileName, VariableManager varManager, bool failIfNotFound = false, bool ignoreMappingsFromSourceCache = false) {
            if (fileName == null)
                return null;

            string resultForRelativePaths = LocalDirForRelativePaths;
            string resultForAbsolutePaths = LocalDirForAbsolutePaths;

            foreach (var d in Directories) {
                if (ignoreMappingsFromSourceCache && d.Source == SourceDirMappingEntry.MappingSource.SourceCache)
                    continue;
                // An entry with RemoteDir "." or "/" does not match by prefix. It replaces the
                // default root for relative or absolute paths, and if several such entries exist
                // the later one wins.
                if (d.RemoteDir == ".") {
                    resultForRelativePaths = d.LocalDir;
                    continue;
                } else {
                    if (d.RemoteDir == "/") {
                        resultForAbsolutePaths = d.LocalDir;
                        continue;
                    }
                }

                string remoteDir = d.GetRemoteDirNoTrailingSlash(varManager);
                // The comparison ignores case and needs a separator after the prefix, so "/src"
                // does not match "/srcx/a.c". For example, RemoteDir "/home/u/proj/" with LocalDir
                // "C:\proj" maps "/home/u/proj/a/b.c" to "C:\proj\a\b.c".
                if (fileName.StartsWith(remoteDir, StringComparison.InvariantCultureIgnoreCase)) {
                    if (fileName.Length == remoteDir.Length)
                        return d.GetLocalDirNoTrailingSlash(varManager);
                    else if (fileName[remoteDir.Length] == '/' || fileName[remoteDir.Length] == '\\')
                        return d.GetLocalDirNoTrailingSlash(varManager) + fileName.Substring(remoteDir.Length).Replace('/', '\\');
                }
            }

            // With a Cygwin style and no explicit absolute root, the toolchain directory serves as
            // the root for absolute GDB paths.
            if ((PathStyle & GDBPathStyle.flgCygwin) == GDBPathStyle.flgCygwin && String.IsNullOrEmpty(resultForAbsolutePaths) && varManager != null)
                resultForAbsolutePaths = varManager.ResolveMacros("$(ToolchainDir)");

            // Relative WSL paths are resolved against $(ProjectDir). Absolute ones go through the
            // default source mapper, and if no mapper is available the method falls through to the
            // later rules.
            if (PathStyle == GDBPathStyle.Win10LXSS) {
                if (!fileName.StartsWith("/"))
                    return varManager.ResolveMacros("$(ProjectDir)/" + fileName).Replace('/', '\\');

                var connection = HostHelpers.GlobalServices.GetDefaultSourceMapper();
                if (connection != null)
                    return connection.WSLPathToWindows(varManager.ResolveMacros(fileName));
            }

            // With failIfNotFound set, only explicit entries and the WSL mapping count as a
            // result, and every heuristic below is skipped.
            if (failIfNotFound)
                return null;

            if ((PathStyle & GDBPathStyle.flgCygwin) == GDBPathStyle.flgCygwin) {
                // The length check makes sure index 10 exists. For example, "/cygdrive/c/src/a.c"
                // takes 'c' plus ":" plus "/src/a.c" with backslashes, giving "c:\src\a.c".
                if (fileName.StartsWith("/cygdrive/", StringComparison.InvariantCultureIgnoreCase) && fileName.Length >= "/cygdrive/C".Length)
                    return varManager.ResolveMacros(fileName[10].ToString() + ":" + fileName.Substring(11).Replace('/', '\\'));
                if (fileName.StartsWith("/usr/lib/") && !String.IsNullOrEmpty(resultForAbsolutePaths)) {
                    string resolvedSoftLink = PathHelper.NormalizeUnixPath(fileName);
                    if (resolvedSoftLink.StartsWith("/usr/lib/")) {
                        string relativeWindowsPath = fileName.Substring("/usr/lib/".Length).TrimStart(new char[] { '/' });
                        string combinedPath;
                        if (Directory.Exists(Path.Combine(resultForAbsolutePaths, @"usr\lib")))
                            combinedPath = string.Format(@"{0}\usr\lib\{1}", resultForAbsolutePaths, relativeWindowsPath);
                        else
                            combinedPath = string.Format(@"{0}\lib\{1}", resultForAbsolutePaths, relativeWindowsPath);
                        return varManager.ResolveMacros(combinedPath.Replace('/', '\\'));
                    }
                }
            }

            // Turns "/c/src/a.c" into "c:\src\a.c". Unlike
            // ConvertCygdriveOrMinGWPathToWindowsForm, this does not check that the second
            // character is a letter.
            if ((PathStyle & GDBPathStyle.flgMinGW) == GDBPathStyle.flgMinGW && fileName.Length >= 3) {
                if (fileName[0] == '/' && fileName[2] == '/') {
                    return fileName[1].ToString() + ":" + fileName.Substring(2).Replace('/', '\\');
                }
            }

            // A path that already has a drive letter only gets its slashes swapped. A relative
            // path is joined to the relative root, so "C:\proj\" and "src/a.c" give
            // "C:\proj\src\a.c". An absolute path not starting with "//" is appended to the
            // absolute root.
            if (fileName.Length >= "C:X".Length && fileName[1] == ':')
                return fileName.Replace('/', '\\');
            else if (!String.IsNullOrEmpty(resultForRelativePaths) && !fileName.StartsWith("/"))
                return varManager.ResolveMacros(resultForRelativePaths).TrimEnd('\\', '/') + "\\" + fileName.Replace('/', '\\');
            else if (!String.IsNullOrEmpty(resultForAbsolutePaths) && fileName.StartsWith("/") && !fileName.StartsWith("//"))
                return varManager.ResolveMacros(resultForAbsolutePaths).TrimEnd('\\', '/') + fileName.Replace('/', '\\');
            return fileName.Replace('/', '\\');
        }

        /// <summary>
        /// Rewrites path only when its normalized form lies under oldRoot followed by a backslash
        /// and the rebuilt file exists on disk. Otherwise path is left as it was and the method
        /// returns false. The two conversion directions call it with the roots swapped.
        /// </summary>
        static bool ReplaceAndCheckIfExists(ref string path, string oldRoot, string newRoot) {
            //Normalize the path to make sure that it would contain single slashes between directory names. This is necessary since some GDB servers (i.e. simulator and pyOCD) pass file names broken into nested directories without slashes.
            if (!PathUtils.NormalizeASCII1234Path(path).StartsWith(oldRoot + @"\", StringComparison.InvariantCultureIgnoreCase))
                return false;
            // The candidate is newRoot plus the relative part of path below oldRoot. If that part
            // is "b\c.c" and newRoot is "D:\x", the candidate is "D:\x\b\c.c".
            string candidate = newRoot + @"\" + PathUtils.GetRelativePath(oldRoot, path, false);
            if (File.Exists(candidate)) {
                path = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Runs the inner mapping first, then tries each transformation with its GDB-side root as
        /// the old root. The first transformation that produces an existing file returns its
        /// normalized path. Otherwise the un-normalized basic result is returned, which is also
        /// what happens when the result is null, there are no transformations or no variable
        /// manager is given.
        /// </summary>
        public string GDBSourcePathToLocalSourcePath(string fileName, VariableManager varManager, bool failIfNotFound = false, bool ignoreMappingsFromSourceCache = false) {
            string basicResult = GDBSourcePathToLocalSourcePathInner(fileName, varManager, failIfNotFound, ignoreMappingsFromSourceCache);
            if (basicResult == null || WindowsSideTransformations.Count == 0 || varManager == null)
                return basicResult;

            string normalized = PathUtils.NormalizeASCII1234Path(basicResult);
            //Try to do the forward mapping on the normalized path to see if it would be mapped and return normalized version
            foreach (var t in WindowsSideTransformations) {
                string windows = t.ResolveCombinedPath(varManager);
                string gdbside = t.ResolveRelativePath(varManager);
                if (ReplaceAndCheckIfExists(ref normalized, gdbside, windows))
                    return normalized;
            }
            return basicResult;
        }

        /// <summary>
        /// "C:\src\a.c" becomes "/cygdrive/c/src/a.c" with useCygwin, or "/c/src/a.c" without it.
        /// The drive letter is lowercased, and Substring(3) drops the drive letter, the colon and
        /// the character after it. Input not in drive-letter form, including null, is returned
        /// unchanged.
        /// </summary>
        public static string ConvertWindowsLikePathToCygdriveOrMinGWForm(string path, bool useCygwin) {
            if (path != null && path.Length > 2 && path[1] == ':') {
                if (useCygwin)
                    return string.Format("/cygdrive/{0}/{1}", Char.ToLower(path[0]), path.Substring(3).Replace('\\', '/'));
                else
                    return string.Format("/{0}/{1}", Char.ToLower(path[0]), path.Substring(3).Replace('\\', '/'));
            }
            
            return path;
        }

        /// <summary>
        /// Reverses both forms and keeps the drive letter's case: "/cygdrive/c/x/y" and "/c/x/y"
        /// both give "c:\x\y". The MinGW form needs a letter at index 1.
        /// </summary>
        public static string ConvertCygdriveOrMinGWPathToWindowsForm(string path)
        {
            if (path == null)
                return path;
            if (path.StartsWith("/cygdrive/", StringComparison.InvariantCultureIgnoreCase) && path.Length >= "/cygdrive/C".Length)
                return path[10].ToString() + ":" + path.Substring(11).Replace('/', '\\');
            if (path.Length >= "/C/".Length && path[0] == '/' && path[2] == '/' && char.IsLetter(path[1]))
                return path[1].ToString() + ":" + path.Substring(2).Replace('/', '\\');
            return path;
        }

        /// <summary>
        /// WindowsSideTransformations run first and may rewrite fileName to its GDB-side form
        /// before the Directories prefixes are checked against it. After that come the WSL mapping,
        /// the failIfNotFound cutoff and the path-style rules.
        /// </summary>
        string DoConvertLocalSourcePathToGDBSourcePath(string fileName, VariableManager varManager, bool failIfNotFound = false) {
            if (fileName == null)
                return null; 

            if (WindowsSideTransformations.Count > 0 && varManager != null) {
                string normalized = PathUtils.NormalizeASCII1234Path(fileName);
                foreach (var t in WindowsSideTransformations) {
                    var wd = t.ResolveCombinedPath(varManager);
                    var gd = t.ResolveRelativePath(varManager);
                    if (ReplaceAndCheckIfExists(ref normalized, wd, gd)) {
                        fileName = normalized;
                        break;
                    }
                }
            }


            foreach (var d in Directories)
            {
                string localDir = d.GetLocalDirNoTrailingSlash(varManager);
                if (localDir != null)
                {
                    // A TransferCommand entry whose local directory contains ".." is made absolute
                    // against the process's current directory, so that it can be compared with
                    // absolute file names.
                    if (localDir.Contains("..") && d.Source == SourceDirMappingEntry.MappingSource.TransferCommand)
                        localDir = Path.GetFullPath(localDir);

                    if (fileName.StartsWith(localDir, StringComparison.InvariantCultureIgnoreCase)) {
                        if (fileName.Length == localDir.Length) {
                            return d.GetRemoteDirNoTrailingSlash(varManager);
                        }
                        else if (fileName[localDir.Length] == '/' || fileName[localDir.Length] == '\\') {
                            // A "." entry produces a GDB path relative to the mapped folder: local
                            // "C:\proj" turns "C:\proj\src\a.c" into "src/a.c". Any other entry
                            // gives the remote directory plus the rest of the path with forward
                            // slashes.
                            if (d.RemoteDir == ".")
                                return fileName.Substring(localDir.Length + 1).Replace('\\', '/');
                            else
                                return d.GetRemoteDirNoTrailingSlash(varManager) + fileName.Substring(localDir.Length).Replace('\\', '/');
                        }
                    }
                }
            }

            if (PathStyle == GDBPathStyle.Win10LXSS) {
                var connection = HostHelpers.GlobalServices.GetDefaultSourceMapper();
                if (connection != null)
                    return connection.WindowsPathToWSL(varManager.ResolveMacros(fileName));
            }

            // As in the reverse direction, failIfNotFound stops here, so only explicit entries and
            // the WSL mapping count as a result.
            if (failIfNotFound)
                return null;

            // For remote Unix targets only the bare file name is passed, so "C:\proj\a.c" becomes
            // "a.c".
            if (PathStyle == GDBPathStyle.RemoteUnix)
                return Path.GetFileName(fileName);
            if (fileName.Length >= "C:\\".Length && fileName[1] == ':') {
                switch (PathStyle) {
                    case GDBPathStyle.CygwinCygdrive:
                        if (!String.IsNullOrEmpty(LocalDirForAbsolutePaths) && Directory.Exists(LocalDirForAbsolutePaths)
                            && (fileName + @"\").StartsWith(LocalDirForAbsolutePaths + @"\", StringComparison.InvariantCultureIgnoreCase)) {
                            //It is inside one of undetected MSys roots. In this case we must download the source directly instead of staring it in /cygdrive/X/.
                            string relativeCygwinPath = fileName.Substring(LocalDirForAbsolutePaths.Length).Replace('\\', '/').TrimStart(new char[] { '/' });
                            string result = "/" + relativeCygwinPath;
                            return result;
                        }
                        return "/cygdrive/" + Char.ToLower(fileName[0]) + fileName.Substring(2).Replace('\\', '/');
                    // Keeps the drive letter's case, so "C:\src\a.c" becomes "/C/src/a.c".
                    case GDBPathStyle.MinGWSingleLetterFolder:
                        return "/" + fileName[0] + fileName.Substring(2).Replace('\\', '/');
                }
            }

            // For the Unix-slash styles, paths without a drive letter also get their backslashes
            // turned into forward slashes.
            switch (PathStyle) {
                case GDBPathStyle.CygwinUnixSlash:
                case GDBPathStyle.MinGWUnixSlash:
                    return fileName.Replace('\\', '/');
            }

            return fileName;
        }

        /// <summary>
        /// Static, so the spaces warning appears at most once per process across all instances.
        /// </summary>
        static bool _WarningShown = false;
        /// <summary>
        /// Returns the converted path unchanged, or null. The first result containing a space
        /// triggers a modal warning box.
        /// </summary>
        public string LocalSourcePathToGDBSourcePath(string fileName, VariableManager varManager, bool failIfNotFound = false)
        {
            string result = DoConvertLocalSourcePathToGDBSourcePath(fileName, varManager, failIfNotFound);
            if (result == null)
                return null;
            if (result.Contains(" ") && !_WarningShown) {
                _WarningShown = true;
                MessageBox.Show("Warning: the following source file path contains spaces:\n" + result + "\nGDB does not support paths with spaces correctly. Some of your breakpoints will not work.", "VisualGDB", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return result;
        }

        /// <summary>
        /// Removes, in place, every entry whose Source is not User. Stepping i back after RemoveAt
        /// keeps the following entry from being skipped.
        /// </summary>
        public void DeleteImplicitMappings() {
            if (Directories == null)
                return;
            for (int i = 0; i < Directories.Count; i++)
                if (Directories[i].Source != SourceDirMappingEntry.MappingSource.User) {
                    Directories.RemoveAt(i);
                    i--;
                }
        }
    }

    public class EmbeddedDebuggerExtension {
        public string DebugMethodID = null;

        public PropertyDictionary DebuggerProperties = null;
    };

    public class VisualGDBProjectSettings {
        /// <summary>
        /// During deserialization this captures a legacy GDBStartup element. The getter returns
        /// null, so the element is never written back. The first node becomes
        /// AdditionalStartupCommands, and an optional SessionStartMode child updates custom launch
        /// parameters. The setter has no effect if Settings is null at that moment, and every parse
        /// error is ignored.
        /// </summary>
        [XmlAnyElement("GDBStartup")]
        public System.Xml.XmlNode[] V2CompatibilityHelper {
            get { return null;  }
            set {
                if (value == null || value.Length < 0 || Settings == null)
                    return;
                try {
                    XmlSerializer subSerializer = new XmlSerializer(typeof(GDBStartup));
                    GDBStartup v = (GDBStartup) subSerializer.Deserialize(new System.Xml.XmlNodeReader(value[0]));
                    AdditionalStartupCommands = v;

                    XmlNode startModeNode = value[0].SelectSingleNode("SessionStartMode");
                    if (startModeNode != null && Settings != null)
                    {
                        GDBLaunchParametersCustom settings = Settings.LaunchGDBSettings as GDBLaunchParametersCustom;
                        if (settings != null)
                        {
                            try
                            {
                                settings.SessionStartMode = (SessionStartMode)Enum.Parse(typeof(SessionStartMode), startModeNode.InnerText);
                            }
                            catch { }
                        }
                    }

                } catch {
                }
            }
        }

        public BuildType BuildType;

        public GDBStartup AdditionalStartupCommands;

        public BuilderDependentSettingsBase Settings;

        public VisualGDBProjectHelpers.GDBSettings DefaultGDBSettings = new VisualGDBProjectHelpers.GDBSettings();

        public string PathOfMainBinary = null;

        public SourceDirMapping CustomSourceDirectories = new SourceDirMapping();
        
        /// <summary>
        /// Default build directory. Load replaces a "$(ProjectDir)" value with this default for
        /// upgraded remote-build settings.
        /// </summary>
        public string MainBuildDirectory = "$(SourceDir)";

        public bool KeepConsoleAfterExit = false;

        public string ConfigurationName = null;

        public string EmbeddedProfileFile = null;

        [XmlIgnore]
        protected string _SavedFileName = null;
        [XmlIgnore]
        public string SavedFileName { get { return _SavedFileName; } }
        /// <summary>
        /// Created lazily and shared by every instance. Load and SaveAs lock on it while using it.
        /// </summary>
        static XmlSerializer _CachedSerializer = null;

        public static XmlSerializer Serializer
        {
            get
            {
                if (_CachedSerializer == null)
                    _CachedSerializer = new XmlSerializer(typeof(VisualGDBProjectSettings));
                return _CachedSerializer;
            }
        }
        /// <summary>
        /// Returns null for an empty path or on any failure, including content that is not this
        /// type. bypassPerUserSettings skips the ".user" file. Settings marked as upgraded from V2
        /// also get AutoDetectCommonGDBScenarios and the build-directory reset.
        /// </summary>
        public static VisualGDBProjectSettings Load(string settingsFilePath, bool bypassPerUserSettings = false)
        {
            if (String.IsNullOrEmpty(settingsFilePath))
                return null;
            try
            {
                VisualGDBProjectSettings result;
                lock(Serializer) {
                    using (FileStream fs = File.OpenRead(settingsFilePath))
                        result = Serializer.Deserialize(fs) as VisualGDBProjectSettings;
                }
                result._SavedFileName = settingsFilePath;
                if (!bypassPerUserSettings)
                    result.LoadPerUserSettings();
                if (result.Settings != null && result.Settings._V2SettingsUpgraded) {
                    AutoDetectCommonGDBScenarios(result);
                    if (result.Settings is RemoteBuildSettings && result.MainBuildDirectory == "$(ProjectDir)")
                        result.MainBuildDirectory = "$(SourceDir)";
                }
                return result;
            }
            catch { return null; }
        }

        /// <summary>
        /// Turns custom launch parameters whose arguments begin with the exact MI prefix into
        /// new-instance parameters when the start mode is AutoDetect. For example, "--interpreter
        /// mi --args \"C:\a b\p.exe\" -x 1" gives the program "C:\a b\p.exe" with the arguments "-x
        /// 1".
        /// </summary>
        static void AutoDetectCommonGDBScenarios(VisualGDBProjectSettings settings)
        {
            if (settings == null || settings.Settings == null)
                return;
            GDBLaunchParametersCustom custom = settings.Settings.LaunchGDBSettings as GDBLaunchParametersCustom;
            if (custom == null)
                return;

            const string InterpreterMI2 = "--interpreter mi --args ";

            if (custom.GDBArguments != null && custom.GDBArguments.StartsWith(InterpreterMI2)) {
                string attachArguments = custom.GDBArguments.Substring(InterpreterMI2.Length);
                string program = null, programArgs = null;
                if (attachArguments.Length > 0 && attachArguments[0] == '\"') {
                    int len = attachArguments.IndexOf('\"', 1);
                    // When the closing quote is missing, program stays null, so the settings are
                    // left unchanged.
                    if (len != -1) {
                        program = attachArguments.Substring(1, len - 1);
                        programArgs = attachArguments.Substring(len + 1).TrimStart(new char[] { ' ' });
                    }
                } else {
                    int spacePos = attachArguments.IndexOf(' ');
                    if (spacePos != -1) {
                        program = attachArguments.Substring(0, spacePos);
                        programArgs = attachArguments.Substring(spacePos + 1);
                    } else
                        program = attachArguments;
                }

                if (!String.IsNullOrEmpty(program) && custom.SessionStartMode == SessionStartMode.AutoDetect)
                {
                    settings.Settings.LaunchGDBSettings = new GDBLaunchParametersNewInstance() { GDBExe = custom.GDBExe, GDBEnvironment = custom.GDBEnvironment, DebuggedProgram = program, ProgramArguments = programArgs, WorkingDirectory = custom.GDBDirectory };
                }
            }
        }

        /// <summary>
        /// Returns false for an empty path or on any exception. Implicit mappings are removed
        /// before serializing and restored afterwards.
        /// </summary>
        public bool SaveAs(string settingsFilePath)
        {
            if (String.IsNullOrEmpty(settingsFilePath))
                return false;
            try
            {
                //Implicit directory dependencies like Cygwin-specific folders might change, which may lead to infinite hangs - VisualGDB tries to find and add a new transformation each time. 
                //To workaround this, we do not serialize implicit dependencies. This also makes it more obvious that they are auto-generated.
                List<SourceDirMappingEntry> mappings = new List<SourceDirMappingEntry>(CustomSourceDirectories.Directories);
                CustomSourceDirectories.DeleteImplicitMappings();

                // Serializing into memory first means the target file is only created after
                // serialization has succeeded.
                using (MemoryStream stream = new MemoryStream())
                {
                    lock(Serializer)
                        Serializer.Serialize(stream, this);
                    // GetBuffer can be longer than the data, so only stream.Length bytes are
                    // written.
                    using (FileStream fs = File.Create(settingsFilePath))
                        fs.Write(stream.GetBuffer(), 0, (int)stream.Length);
                }

                // The full list is put back, implicit entries included. _SavedFileName is set
                // before SavePerUserSettings because the per-user file name is derived from it.
                CustomSourceDirectories.Directories = mappings;
                _SavedFileName = settingsFilePath;
                SavePerUserSettings();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// For example, "C:\p\proj.vgdbsettings" with the user name "dev" gives
        /// "C:\p\proj.vgdbsettings.dev.user".
        /// </summary>
        string PerUserSettingsFileName { get { return string.Format("{0}.{1}.user", _SavedFileName, Environment.UserName); } }

        /// <summary>
        /// Writes one "Name := value" line for each variable redefined for the current user. The
        /// value goes through Regex.Escape, which LoadPerUserSettings reverses with Regex.Unescape,
        /// so "a b" is stored as "a\ b". If no variable is redefined, the file is deleted instead.
        /// </summary>
        void SavePerUserSettings() {
            if (Settings == null || Settings.AdditionalBuildVariables == null)
                return;

            bool mustSave = false;
            foreach (BuildVariable bv in Settings.AdditionalBuildVariables)
                if (bv.IsRedefinedForCurrentUser) {
                    mustSave = true;
                    break;
                }

            string outputFile = PerUserSettingsFileName;
            if (!mustSave) {
                if (File.Exists(outputFile))
                    File.Delete(outputFile);
                return;
            }

            using (var writer = new StreamWriter(outputFile)) {
                writer.WriteLine("#Generated by VisualGDB. Contains per-user values for custom build variables.");
                foreach (BuildVariable bv in Settings.AdditionalBuildVariables)
                    if (bv.Name != null && bv.IsRedefinedForCurrentUser)
                        writer.WriteLine("{0} := {1}", bv.Name, Regex.Escape(bv.PerUserValue));
            }
        }

        /// <summary>
        /// Makes sure the variable list exists, even when there is no per-user file. Lines that are
        /// empty, start with '#', lack ":=" or have a space in the name are skipped. Known names
        /// get PerUserValue, and unknown names are added as new variables with that Value. A later
        /// line for the same name overwrites an earlier one.
        /// </summary>
        void LoadPerUserSettings() {
            string outputFile = PerUserSettingsFileName;
            if (Settings == null)
                return;
            if (Settings.AdditionalBuildVariables == null)
                Settings.AdditionalBuildVariables = new List<BuildVariable>();

            if (File.Exists(outputFile)) {
                var nameToVariable = new Dictionary<string, BuildVariable>();
                foreach (BuildVariable bv in Settings.AdditionalBuildVariables)
                    if (bv.Name != null)
                        nameToVariable[bv.Name] = bv;

                using (var reader = new StreamReader(PerUserSettingsFileName)) {
                    while (true) {
                        string s = reader.ReadLine();
                        if (s == null)
                            break;
                        if (s.StartsWith("#") || s.Length == 0)
                            continue;
                        int pos = s.IndexOf(":=");
                        if (pos == -1)
                            continue;
                        string name = s.Substring(0, pos).Trim();
                        if (name.IndexOf(' ') != -1)
                            continue;
                        string value = Regex.Unescape(s.Substring(pos + 2).Trim());
                        BuildVariable bv;
                        if (nameToVariable.TryGetValue(name, out bv))
                            bv.PerUserValue = value;
                        else {
                            bv = nameToVariable[name] = new BuildVariable() { Name = name, Value = value };
                            Settings.AdditionalBuildVariables.Add(bv);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false if the settings were never loaded or saved with a path, because the path
        /// is then null.
        /// </summary>
        public bool Save() {
            return SaveAs(_SavedFileName);
        }

        /// <summary>
        /// The parameterless constructor that XmlSerializer needs; the field initializers supply
        /// the defaults.
        /// </summary>
        public VisualGDBProjectSettings() { }
    }
}
