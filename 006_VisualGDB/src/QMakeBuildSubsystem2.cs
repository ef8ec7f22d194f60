/*
 * Drives a QMake-based build: it works out where the built target lands, and it probes the
 * compiler and linker flags that a qmake-generated makefile would use. QMakeBuildSubsystem2 is the
 * project-level object. It reports the output directory, resolves the target path from the
 * makefile and a per-configuration .pro flags file, and hands out a QMakeBuildContext through
 * CreateStep. QMakeBuildContext reads and writes that flags file, which sits next to the makefile.
 * It lets flags cached in a BuildToolInfo state object take priority, and it merges include
 * directories and extra compiler options into the flags. Both classes share the static
 * ExtractFlagsFromMakefile probe: it uploads a .pro pair, runs qmake, and then runs make on a
 * small makefile that includes the generated one and echoes its flag variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using ZalmeZa;
using ZalmeZa.Commands;

using VisualGDB.Backend.NewToolchainEngine;
using static VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.Backend.Subsystems.Core;
using VisualGDB.Backend.Subsystems.Usability;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Wizard.Toolchains;

using VisualGDBProjectHelpers;
using VisualGDBExtensibility;

using VisualGDB.Backend.Subsystems;
using VisualGDB.Common_GUI.WPF.Property_pages.Build;
using VisualGDB.Backend.Subsystems.Build.Custom;
using MeldeTia.Tools;


class QMakeBuildSubsystem2 : IBuildStepHost, IResourceHolder, IDisposable
{
    #region Constructors and setup

    protected QMakeBuildSubsystemSettings Settings;
    protected ProjectInfo2 Project;
    protected IRemoteSession Context;
    /// <summary>
    /// Filled on the first ComputeCommand call and then returned as is; nothing in this class
    /// clears it.
    /// </summary>
    string mTargetPath;

    /// <summary>
    /// Goal name of the probe makefile; make is invoked with this goal so that only the echo recipe
    /// runs.
    /// </summary>
    const string testMakefile = "testVisualGDBflags";
    /// <summary>
    /// Prefix echoed in front of the flag values, so the probe output can be recognised and
    /// stripped back to the flags alone.
    /// </summary>
    const string ALLFLAGS = "ALLFLAGS=";

    public QMakeBuildSubsystem2(ProjectInfo2 info, QMakeBuildSubsystemSettings ss, IRemoteSession session)
    {
        Settings = ss;
        Project = info;
        Context = session;
    }

    public void Dispose()
    {
    }
    #endregion

    #region UI operations

    public void Apply(IDataSink sink)
    {
        sink.Add(new QMakeBuildPropertyPage.Stub());
    }

    public bool IsEnabled { get { return true; } }

    /// <summary>
    /// Takes the directory part of the relative makefile path, accepting either slash:
    /// "build/Makefile" gives "$(SourceDir)/build", while a null path or a bare "Makefile" gives
    /// "$(SourceDir)".
    /// </summary>
    public string OutputDirectory
    {
        get
        {
            if (Settings.MakeFilePathRelativeToSourceDir == null)
                return "$(SourceDir)";
            int last = Settings.MakeFilePathRelativeToSourceDir.LastIndexOfAny(new char[] { '\\', '/' });
            if (last == -1)
                return "$(SourceDir)";
            return "$(SourceDir)/" + Settings.MakeFilePathRelativeToSourceDir.Substring(0, last);
        }
    }

    /// <summary>
    /// Lowercases before adding the extension, so "Debug" becomes "debug.pro"; null passes through
    /// as null.
    /// </summary>
    public static string ToProFileName(string fname)
    {
        if (fname == null)
            return null;
        return fname.ToLower() + ProFileExtension;
    }

    /// <summary>
    /// Keeps the original case, so "MyApp" becomes "MyApp.pro"; null passes through as null.
    /// </summary>
    public static string AppendProExtension(string fname)
    {
        if (fname == null)
            return null;
        return fname + ProFileExtension;
    }

    public static string ProFileExtension = ".pro";
    #endregion

    #region Extra utility methods

    /// <summary>
    /// Returns the value of BuildEnvironmentNames.TargetVariable as parsed from the file; callers
    /// treat null as "not defined".
    /// </summary>
    public static string ReadConfigurationDefinition(string mainProjectFile)
    {
        Makefile file = new Makefile(mainProjectFile, null);

        return file.GetVariableValue(BuildEnvironmentNames.TargetVariable, 0, -1);
    }

    /// <summary>
    /// Returns the value of BuildEnvironmentNames.DestDirVariable from the given file; null means
    /// it is not defined.
    /// </summary>
    public static string ReadFlagsDefinition(string mainProjectFile)
    {
        Makefile file = new Makefile(mainProjectFile, null);
        
        return file.GetVariableValue(BuildEnvironmentNames.DestDirVariable, 0, -1);
    }

    /// <summary>
    /// Combines the target name from the makefile with the destination directory from the lowercase
    /// config .pro beside it. For example, a target " app " and DestDir "Debug" give "Debug/app".
    /// Any missing piece throws.
    /// </summary>
    public static string GetMakefileFlagsLocation(string resultFile, string configurationName)
    {
        string target = ReadConfigurationDefinition(resultFile);
        if (target == null)
            throw new Exception($"Missing {BuildEnvironmentNames.TargetVariable} definition in {resultFile}");
        target = target.Trim();

        string debugProFile = QMakeBuildContext.GetFlagsFilePath(Path.GetDirectoryName(resultFile), configurationName);
        if (!File.Exists(debugProFile))
            throw new Exception("Missing make flags file: " +  debugProFile);
        string destdir = ReadFlagsDefinition(debugProFile);
        if (destdir == null)
            throw new Exception($"Missing {BuildEnvironmentNames.DestDirVariable} definition in {debugProFile}");

        destdir = destdir.Trim();

        return $"{destdir}/{target}";
    }

    /// <summary>
    /// Probes flags without a real project: it writes a throw-away Qt app .pro and a debug.pro into
    /// a temp folder, builds the qmake command for the "Debug" configuration, runs the shared
    /// probe, then removes the folder.
    /// </summary>
    public static BSPEngine.ToolFlags QueryToolFlags(TargetController host, ManagedToolchain toolchain, QtConfigurationSettings settings)
    {
        string temp = Path.GetTempPath() + @"\VisualGDB_QT\";
        Directory.CreateDirectory(temp);

        if (host.IsLocal)
            temp = PathUtils.ToLinuxPath(temp);

        string pro = "TestProFile.pro";
        // The include line lowercases CONFIGNAME and appends .pro, so a CONFIGNAME of Debug
        // resolves to the debug.pro written below; object, moc, rcc and ui outputs all follow
        // DESTDIR.
        File.WriteAllText(temp + pro, "QT+= core gui\ngreaterThan(QT_MAJOR_VERSION, 4): QT += widgets\nTARGET = \nTEMPLATE = app\ninclude($$lower($$join(CONFIGNAME,,,.pro)))\nOBJECTS_DIR = $$DESTDIR\nMOC_DIR = $$DESTDIR\nRCC_DIR = $$DESTDIR\nUI_DIR = $$DESTDIR");

        File.WriteAllText(temp + @"debug.pro", @"DESTDIR=Debug");

        // A null settings object falls back to default Qt configuration settings.
        if (settings == null)
            settings = new QtConfigurationSettings();

        CommandLineAction flagCommand = settings.MakeQMakeCommand(pro, toolchain.Location, toolchain.ComputedToolchain.UnixSystem, "Debug");
        CommandLineAction compilationFlagCommand = toolchain.ComputedToolchain.GenerateMakeTemplate();

        // Toolchain variables are expanded before AdjustCommandLineAction, so the toolchain
        // adjusts concrete commands rather than templates.
        BuildVariableResolver subst = new BuildVariableResolver();
        toolchain.RegisterToolchainRelatedVariables(subst);
        flagCommand = subst.ExpandVariables(flagCommand, true);
        compilationFlagCommand = subst.ExpandVariables(compilationFlagCommand, true);

        toolchain.AdjustCommandLineAction(compilationFlagCommand);
        toolchain.AdjustCommandLineAction(flagCommand);

        BSPEngine.ToolFlags ret = ExtractFlagsFromMakefile(host, temp + pro, temp + @"debug.pro", flagCommand, compilationFlagCommand);

        if(File.Exists(temp + pro))
            File.Delete(temp + pro);
        // The recursive delete also removes debug.pro and anything the probe left in the folder.
        Directory.Delete(temp, true);
        return ret;
    }

    /// <summary>
    /// Returns null when an upload fails or the make output is not the expected single line, and
    /// throws ToolProbeException when either qmake or make exits with a non-zero code. Only
    /// COMMONFLAGS is filled in the result.
    /// </summary>
    public static BSPEngine.ToolFlags ExtractFlagsFromMakefile(TargetController host, string pro, string debugPro, CommandLineAction flagsCommand, CommandLineAction makeCommand)
    {
        List<string> result = new List<string>();
        string temp;

        // On a local host the working folder sits beside debugPro and is converted to a
        // Linux-style path; on a remote host it goes under the host temp directory.
        if (host.IsLocal)
        {
            temp = Path.Combine(Path.GetDirectoryName(debugPro), "VisualGDBQtMakefileTesting");
            if (!Directory.Exists(temp))
                Directory.CreateDirectory(temp);
            temp = PathUtils.ToLinuxPath(temp);
        }
        else
            temp = host.TempDirectory + @"/VisualGDB/VisualGDBQtMakefileTesting";

        TargetController localHost = TargetController.Create();

        // Builds the probe makefile text: it includes the qmake-generated Makefile from temp, then
        // adds the testVisualGDBflags goal, whose @-prefixed recipe prints only "ALLFLAGS="
        // followed by the expanded DEFINES, INCPATH, LIBS, CFLAGS, CXXFLAGS and LFLAGS.
        string test = string.Format("include {0}/Makefile\n{1}:\n\t@echo {2}$(DEFINES) $(INCPATH) $(LIBS) $(CFLAGS) $(CXXFLAGS) $(LFLAGS)", temp, testMakefile, ALLFLAGS);

        // Both .pro files are copied under their own file names into temp, so the include of the
        // config file inside the main .pro resolves there.
        bool result1 = host.TransferFiles("", new LocalUploadFile[] { new LocalUploadFile(temp + "/" + Path.GetFileName(debugPro), debugPro),
            new LocalUploadFile(temp + "/" + Path.GetFileName(pro), pro)
        }, null, null, null, null);

        if(!result1)
        {
            host.IsFile(temp);
            localHost.IsDirectory(debugPro);
            return null;
        }

        string testMakefile1 = host.UploadTempFile("VisualGDBQtTestMakefile", test, true);
        if (testMakefile1 == null)
        {
            host.IsFile(temp);
            localHost.IsDirectory(debugPro);
            return null;
        }

        // qmake runs inside temp, so the Makefile it generates lands where the probe's include
        // line expects it.
        flagsCommand.WorkingDirectory = temp;
        // Output lines are gathered only so that they can be reported in the exception on failure.
        int code = host.ExecuteCommand(flagsCommand.Command, flagsCommand.Arguments, flagsCommand.WorkingDirectory, flagsCommand.Environment, (a, b) => result.Add(a), -1, CommandFlags.None);
        if (code != 0)
        {
            host.IsDirectory(testMakefile1);
            host.IsFile(temp);
            localHost.IsDirectory(debugPro);
            throw new ToolProbeException(flagsCommand, host.RemoteSettings, "Failed building temporary makefile", result.ToArray(), code, new CommandLogEntry[0]);
        }

        // Locally the probe arguments are appended to the make template's own arguments; remotely
        // they replace them. In both cases make reads the uploaded probe file and builds only the
        // echo goal.
        string pre;
        if (host.IsLocal)
        {
            pre = PathUtils.ToLinuxPath(Path.Combine(host.TempDirectory, "VisualGDBQtTestMakefile"));
            makeCommand.AppendArguments(string.Format(@"-f {0} {1}", pre, testMakefile));
        }
        else
        {
            makeCommand.Arguments = string.Format(@"-f {0} {1}", host.TempDirectory + "/VisualGDBQtTestMakefile", testMakefile);
        }
        BuildVariableResolver subst = new BuildVariableResolver();
        makeCommand = subst.ExpandVariables(makeCommand, true);

        // If the working directory from the template does not exist on the host, the host temp
        // directory is used instead.
        if (!host.FileExists(makeCommand.WorkingDirectory))
            makeCommand.WorkingDirectory = host.TempDirectory;

        int outCode;
        List<string> checker = host.ExecuteCapture(out outCode, makeCommand.Command, makeCommand.Arguments, makeCommand.WorkingDirectory, makeCommand.Environment, -1, false, CommandFlags.None, null);
        if (outCode != 0)
            throw new ToolProbeException(makeCommand, host.RemoteSettings, "Failed building temporary makefile", checker?.ToArray(), outCode, new CommandLogEntry[0]);

        host.IsDirectory(testMakefile1);
        host.IsFile(temp);
        localHost.IsDirectory(debugPro);

        // Accepts exactly one line that begins with the prefix. For example,
        // "ALLFLAGS=-DQT_CORE_LIB -I/usr/include" yields the COMMONFLAGS value "-DQT_CORE_LIB
        // -I/usr/include".
        if (checker.Count != 1 || !checker[0].StartsWith(ALLFLAGS))
            return null;

        var ret = new BSPEngine.ToolFlags();
        ret.COMMONFLAGS = checker[0].Substring(ALLFLAGS.Length); 
        return ret;
    }
    #endregion
    #region Invoking the build engine

    public BuildRunner GetEnvironment(ProjectContext4 context)
    {
        return new QMakeBuildTasks(context, Settings, this);
    }

    /// <summary>
    /// Resolves the makefile through the session's project name and variables, then prefixes the
    /// DestDir/target pair with $(BuildDir), e.g. "$(BuildDir)/Debug/app". The makefile must
    /// already exist.
    /// </summary>
    public string ComputeCommand(IRemoteSession session, VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding info)
    {
        if (mTargetPath == null)
        {
            string makefile = QMakeBuildContext.GetMakefilePath(session.ProjectName, Settings.MakeFilePathRelativeToSourceDir, variables);
            if (!File.Exists(makefile))
                throw new Exception("Missing makefile: " + makefile);
            string target = "$(BuildDir)/" + GetMakefileFlagsLocation(makefile, Settings.MakeConfigurationName);
            mTargetPath = target;
        }
        return mTargetPath;
    }

    public void Prepare(VariableManager variables, SourceDirMapping mapping, IDELevelProjectInfoForBuilding info, ref string command, out bool handled)
    {
        handled = false;
    }

    public void Register(BuildDirectoryOption option)
    {
        option.SetDirectoryOverride("$(BuildDir)", false);    //This is the output directory, a sensible default
    }

    public void Finish(IBuildMessageSource source, ProjectContext4 context)
    {
    }

    public virtual BSPEngine.ToolchainKey ToolchainKey { get { return Settings.ToolchainID; } }

    /// <summary>
    /// The state is converted with "as", so anything other than a BuildToolInfo leaves the context
    /// without cached flags, and GetToolFlags then reads the flags file.
    /// </summary>
    public IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object state)
    {
        return new QMakeBuildContext(context, Settings, buildContext, this, state as BuildToolInfo);
    }
    #endregion
}

class QMakeBuildContext : IToolchainConfigurator, IStateHolder, IDisposable
{
    #region Global setup

    protected QMakeBuildSubsystemSettings Settings;
    protected ProjectContext4 ProjectContext;
    protected IBuildContext2 ToolchainHost;
    QMakeBuildSubsystem2 mSubsystem;
    BuildToolInfo mToolInfo;
    /// <summary>
    /// Never assigned after initialisation, so IsSupported always reports true.
    /// </summary>
    readonly bool mIsSupported = true;

    public QMakeBuildContext(ProjectContext4 context, QMakeBuildSubsystemSettings ss, 
        IBuildContext2 toolchainHost, QMakeBuildSubsystem2 subsystem, BuildToolInfo toolInfo)
    {
        Settings = ss;
        ProjectContext = context;
        ToolchainHost = toolchainHost;
        mSubsystem = subsystem;
        mToolInfo = toolInfo;
    }

    public virtual bool HasToolchain { get { return ProjectContext.Toolchain2 != null; } }

    public bool RequiresHostBuild { get { return false; } }

    public ManagedToolchain DefaultToolchain { get { return null; } }

    /// <summary>
    /// Asks the toolchain host for raw GCC specs, using FlagsProvider so that flag resolution runs
    /// the qmake probe. It then adds a directory and removes duplicate include paths in place,
    /// keeping the first occurrence. Finally it appends the include directories from the current
    /// tool flags.
    /// </summary>
    public virtual BSPEngine.RawGCCSpecs GetRawGccSpecs(IBuildContext2 buildContext)
    {
        ManagedToolchain toolchain = ProjectContext.Toolchain2;
        if (toolchain == null)
            return null;

        // With an override there is no alternate host, and "/tmp" serves as the temp directory.
        TargetController host = ProjectContext.HasOverride ? null : ProjectContext.AlternateHostContext;
        string lin = host == null ? "/tmp" : host.TempDirectory;
        var expCtxt = new ToolchainContext(ProjectContext.DefaultHostContext, host, ProjectContext.CommandTransformer, toolchain, null, lin, ProjectContext.ExecutablePath, null, new FlagsProvider(this), ProjectContext.HasOverride);
        BSPEngine.RawGCCSpecs ret = ToolchainHost.GetRawGccSpecs(expCtxt);

        // Without a valid primary host, the DestDir value from the flags file is joined to the
        // executable path and added as an include directory; any failure while reading it is
        // swallowed.
        if (!ProjectContext.HasValidPrimaryHost && ret != null && ret.RawIncludeDirs != null)
        {
            try
            {
                string fileName = QMakeBuildSubsystem2.ReadFlagsDefinition(GetFlagsFileLocation());
                ret.RawIncludeDirs.Add(Path.Combine(ProjectContext.ExecutablePath, fileName));
            }
            catch { }
        }

        if (ret != null && ret.RawIncludeDirs != null)
        {
            Dictionary<string, bool> map = new Dictionary<string, bool>();

            // The index steps back after each removal so the shifted element is not skipped:
            // ["a","b","a"] becomes ["a","b"].
            for (int i = 0; i < ret.RawIncludeDirs.Count; i++)
                if (map.ContainsKey(ret.RawIncludeDirs[i]))
                    ret.RawIncludeDirs.RemoveAt(i--);
                else
                    map[ret.RawIncludeDirs[i]] = true;

            BSPEngine.ToolFlags toolFlags = GetToolFlags();
            if (toolFlags != null && toolFlags.IncludeDirectories != null && toolFlags.IncludeDirectories.Length != 0)
            {
                foreach (var ss in toolFlags.IncludeDirectories)
                {
                    if (ProjectContext.HasValidPrimaryHost)
                        ret.RawIncludeDirs.Add(PathHelper.NormalizeSlashDirection(ss));
                    else
                        ret.RawIncludeDirs.Add(PathHelper.NormalizeSlashDirection(ss.Replace('\\', '/')).Replace('/', '\\'));
                }
            }
        }
        return ret;

    }

    /// <summary>
    /// Stores the value as a recursive "=" assignment of the DestDir variable and saves the file
    /// straight away.
    /// </summary>
    public static void WriteMakeVariable(string proFile, string value)
    {
        Makefile file = new Makefile(proFile, null);
        file.SetVariable(BuildEnvironmentNames.DestDirVariable, value, Makefile.AssignmentKind.Recursive);
        file.Save();
    }

    public void SaveFlags(string value)
    {
        string proFile = GetFlagsFileLocation();
        WriteMakeVariable(proFile, value);
    }

    Makefile LoadFlagsFile()
    {
        string proFile = GetFlagsFileLocation();
        return new Makefile(proFile, null);
    }

    /// <summary>
    /// Flags cached in the BuildToolInfo win over the flags stored in the file; the file is loaded
    /// in either case.
    /// </summary>
    public BSPEngine.ToolFlags GetToolFlags()
    {
        Makefile file = LoadFlagsFile();
        if (mToolInfo != null && mToolInfo.ToolFlags != null)
            return mToolInfo.ToolFlags;
        return file.GetToolFlags();
    }

    /// <summary>
    /// Runs the shared probe with the real project makefile path as the main project argument. The
    /// config file goes to LocalApplicationData\VisualGDB\&lt;lowercase configuration&gt;.pro,
    /// refreshed from the cached flags when there are any.
    /// </summary>
    protected virtual BSPEngine.ToolFlags RunQmakeFlags()
    {
        string temp = GetMakefilePath(ProjectContext.ProjectDirectory, Settings.MakeFilePathRelativeToSourceDir, ProjectContext.CommandTransformer);

        // The build-info configuration override takes priority over the project's configuration
        // name.
        string configPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\VisualGDB\" + QMakeBuildSubsystem2.ToProFileName(ProjectContext.BuildInfo?.ConfigurationNameOverride ?? ProjectContext.ProjectSettings2.ConfigurationName);
        if (mToolInfo != null)
            RestoreCachedFlags(mToolInfo, configPath);

        // Both commands are cloned, so appending arguments and expanding variables leave the
        // stored settings templates unchanged.
        CommandLineAction qmakeFlagsCommand = Settings.QMakeCommand.Clone();
        if (Settings.QMakeAdditionalArguments != null)
            qmakeFlagsCommand.AppendArguments(Settings.QMakeAdditionalArguments);
        qmakeFlagsCommand = ProjectContext.CommandTransformer.ExpandVariables(qmakeFlagsCommand, true);
        ProjectContext.Toolchain2.AdjustCommandLineAction(qmakeFlagsCommand);

        CommandLineAction makeCommand = Settings.MakeCommandTemplate.Clone();
        // make runs from $(BuildDir) unless that directory is missing on the host, in which case
        // the probe falls back to the host temp directory.
        makeCommand.WorkingDirectory = "$(BuildDir)";
        makeCommand = ProjectContext.CommandTransformer.ExpandVariables(makeCommand, true);
        ProjectContext.Toolchain2.AdjustCommandLineAction(makeCommand);

        return QMakeBuildSubsystem2.ExtractFlagsFromMakefile(ProjectContext.DefaultHostContext, temp, configPath, qmakeFlagsCommand, makeCommand);
    }

    public ConfigurationSettings CreateMakefileReader()
    {
        ProjectFileContext fileContext = new ProjectFileContext(ProjectContext.ProjectDirectory, Settings.MakeFilePathRelativeToSourceDir);
        return new QMakeConfigurationSubsystem(fileContext, Settings, Settings.MakeConfigurationName);
    }

    /// <summary>
    /// The file name is the lowercase configuration plus .pro, so ("C:\proj", "Debug") gives
    /// "C:\proj\debug.pro".
    /// </summary>
    public static string GetFlagsFilePath(string baseDir, string configurationName)
    {
        return Path.Combine(baseDir, QMakeBuildSubsystem2.ToProFileName(configurationName));
    }

    /// <summary>
    /// Both parts are transformed by the variable manager before joining, so macros in either part
    /// are resolved first.
    /// </summary>
    public static string GetMakefilePath(string baseDir, string relativePath, VariableManager variables)
    {
        return Path.Combine(variables.Transform(baseDir), variables.Transform(relativePath));
    }

    public string GetFlagsFileLocation()
    {
        string makefile = GetMakefilePath(ProjectContext.ProjectDirectory, Settings.MakeFilePathRelativeToSourceDir, ProjectContext.CommandTransformer);
        return GetFlagsFilePath(Path.GetDirectoryName(makefile), Settings.MakeConfigurationName);
    }

    /// <summary>
    /// Every call returns a new, empty BuildToolInfo.
    /// </summary>
    public virtual object GetState()
    {
        return new BuildToolInfo();
    }

    /// <summary>
    /// Writes any cached tool flags into the flags file first, and only then sets the caption as
    /// its DestDir value. SaveFlags reloads the file, so it sees the flags that were just saved.
    /// </summary>
    public virtual void SetState(IBuildContext context, object obj)
    {
        BuildToolInfo options = TypedCast.Cast<BuildToolInfo>(obj);
        if (options.ToolFlags != null)
        {
            Makefile file = LoadFlagsFile();
            file.SetToolFlags(options.ToolFlags);
            file.Save();
        }

        SaveFlags(options.Caption);

    }

    /// <summary>
    /// With a null proFile, everything goes into the project flags file. Otherwise the flags-file
    /// contents are saved under proFile, and DestDir is written there, so the project flags file is
    /// left untouched.
    /// </summary>
    protected void RestoreCachedFlags(object custom, string proFile)
    {
        BuildToolInfo settings = TypedCast.Cast<BuildToolInfo>(custom);

        if (settings.ToolFlags != null)
        {
            Makefile file = LoadFlagsFile();
            file.SetToolFlags(settings.ToolFlags);

            if (proFile == null)
                file.Save();
            else
                file.SaveAs(proFile);
        }

        if (proFile != null)
        {
            WriteMakeVariable(proFile, settings.Caption);
            return;
        }

        SaveFlags(settings.Caption);
    }

    void IDisposable.Dispose()
    {
    }

    /// <summary>
    /// Runs the qmake probe right away; the flags file location is passed along with the result.
    /// </summary>
    public CompilerFlags2 CreateRunner()
    {
        return CompilerFlags2.Create(RunQmakeFlags(), new string[] { GetFlagsFileLocation() });
    }

    /// <summary>
    /// ss must be a QMakeBuildSubsystemSettings, because its makefile path field is updated by
    /// reference.
    /// </summary>
    public void UpdateMakefilePath(string baseDir, string mainProject, BuildSubsystemSettingsBase ss)
    {
        MakeBuildSubsystem2.ComputeRelativePath(baseDir, mainProject, this.Settings.MakeFilePathRelativeToSourceDir, ref (ss as QMakeBuildSubsystemSettings).MakeFilePathRelativeToSourceDir);
    }
    #endregion

    #region Build operations
    /// <summary>
    /// A linker script is added to the file set only when it is relative and does not start with
    /// "..", e.g. "link.ld" but not "../link.ld". The project's own &lt;DisplayName&gt;.pro in the
    /// project folder is marked as included.
    /// </summary>
    public BuildSettingsTemplate CreateBuildSettingsTemplate(FileFilterSet c, ProjectSettingsContext context)
    {
        BSPEngine.ToolFlags toolflags = ProjectWizardBase.NormalizeFlags(GetToolFlags());
        if (!string.IsNullOrEmpty(toolflags.LinkerScript) && !Path.IsPathRooted(toolflags.LinkerScript) && !toolflags.LinkerScript.StartsWith(".."))
            c.Entries.Add(toolflags.LinkerScript);

        c.ExcludedFiles["QMake Project files"] = true;
        c.IncludedFiles[Path.Combine(ProjectContext.ProjectFolder, QMakeBuildSubsystem2.AppendProExtension(c.Owner.DisplayName))] = true;

        return new QMakeBuildSettingsTemplate() { Flags = toolflags, BuildSettings = Settings };
    }

    public bool IsSupported { get { return mIsSupported; } }


    /// <summary>
    /// Only BSP names that are not already in the include list go to Combine: existing ["inc"] with
    /// bspNames ["inc","bsp"] passes just ["bsp"]. Duplicates within bspNames are not filtered. A
    /// val that is not a BuildToolInfo is replaced before the merged flags are stored in it.
    /// </summary>
    public void MergeIncludeDirs(IEnumerable<string> bspNames, ref object val)
    {
        if (!(val is BuildToolInfo))
            val = new BuildToolInfo();

        BSPEngine.ToolFlags y = GetToolFlags();
        Dictionary<string, bool> dict = CollectionUtilities.ToDictionaryByName<bool>(y.IncludeDirectories, false, null);
        y.IncludeDirectories = BSPEngine.LoadedBSP.Combine<string>(y.IncludeDirectories, CollectionUtilities.WhereSelectToArray<string, string>(bspNames, ss => ss, z => !dict.ContainsKey(z)));

        (val as BuildToolInfo).ToolFlags = y;
    }

    /// <summary>
    /// Each non-empty option is appended after a space, so a CFLAGS of "-O2" plus "-g" gives "-O2
    /// -g", and a null CFLAGS plus "-g" gives " -g". A val that is not a BuildToolInfo is replaced
    /// first.
    /// </summary>
    public void ApplyCompilerFlags(LinkerSettings linkerSettings, string configurationName, ref object val)
    {
        if (!(val is BuildToolInfo))
            val = new BuildToolInfo();

        BSPEngine.ToolFlags y = GetToolFlags();

        TargetCompilerOptions options = linkerSettings.CompilerOptions;

        if (!String.IsNullOrEmpty(options.CFlags))
            y.CFLAGS += " " + options.CFlags;

        if (!String.IsNullOrEmpty(options.CxxFlags))
            y.CXXFLAGS += " " + options.CxxFlags;

        if (!String.IsNullOrEmpty(options.LdFlags))
            y.LDFLAGS += " " + options.LdFlags;

        if (!String.IsNullOrEmpty(options.CommonFlags))
            y.COMMONFLAGS += " " + options.CommonFlags;

        (val as BuildToolInfo).ToolFlags = y;
    }

    public ToolFlagsResult GetFlagsSnapshot()
    {
        return new ToolFlagsResult { ToolFlags = GetToolFlags() };
    }
    #endregion

    /// <summary>
    /// Ignores every argument it receives and reruns the qmake probe of its context on each call.
    /// </summary>
    class FlagsProvider : IToolFlagsResolver
    {
        QMakeBuildContext mContext;

        public FlagsProvider(QMakeBuildContext context)
        {
            mContext = context;
        }

        public BSPEngine.ToolFlags ResolveFlags(TargetController host, TargetController alternateHost, ManagedToolchain toolchain, BSPEngine.ToolFlags flags, IGuiDispatcher dispatcher)
        {
            return mContext.RunQmakeFlags();
        }
    }
}
