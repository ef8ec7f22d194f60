/*
 * Turns a project's make settings into build steps and runs GNU Make with them. MakeBuildSubsystem
 * checks that the settings are of the make type and wraps them in a MakeBuildInstance. It can also
 * create a new project from a setup dialog, writing a Makefile from a template. MakeBuildInstance
 * reads the Makefile and its per-configuration flags file to find the output and linker script
 * paths, reading them once and caching the result. MakeCommandRunner builds the make command line
 * from the same settings object and runs it in $(BuildDir).
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;
using GalleRio;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.Make;
using VisualGDBProjectHelpers;
using VisualGDB.Common_GUI.WPF.Property_pages;
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using VisualGDB.Common_GUI.WPF.Property_pages.Build;
using MeldeTia.Tools;

/// <summary>
/// Only MakeBuildSubsystemSettings are accepted: Resolve throws for any other settings type, and
/// Convert ignores its argument.
/// </summary>
class MakeBuildSubsystem : IRequestHandler, IValueConverter2, IBuildSettingsProvider
{
  public const string XmlTypeName = "com.visualgdb.build.make";
  public const string AppTargetType = "APP";
  public const string StaticTargetType = "STATIC";
  public const string SharedTargetType = "SHARED";

  public IBuildStepHost Resolve(ProjectInfo2 projectInfo, IRemoteSession session)
  {
    // The `as` cast yields null for a settings object of another type, so the exception below
    // replaces an InvalidCastException.
    MakeBuildSubsystemSettings settings = projectInfo.ProjectConfiguration.Build as MakeBuildSubsystemSettings;
    if (settings == null)
      throw new Exception("Invalid VisualKernel settings - expected " + typeof(MakeBuildSubsystemSettings).Name);
    return new MakeBuildInstance(projectInfo, settings, session);
  }

  public string Name { get { return XmlTypeName; } }
  public Type[] SupportedTypes { get { return new Type[] { typeof(MakeBuildSubsystemSettings) }; } }
  public Type TargetType { get { return null; } }
  /// <summary>
  /// Returns fresh default settings, whose makefile path is "Makefile".
  /// </summary>
  public object Convert(object additionalSettings)
  {
    return new MakeBuildSubsystemSettings();
  }

  /// <summary>
  /// Writes the Makefile first so the returned MakeProject refers to a file that already exists.
  /// </summary>
  public MakeProject CreateMakefileProject(IProjectEditContext ctx, string projectPath, string targetname, ProjectTargetType targetType, string makeFileRelPath = "Makefile")
  {
    WriteMakefile(ctx, projectPath, targetname, targetType, makeFileRelPath);
    return new MakeProject(projectPath, makeFileRelPath);
  }

  /// <summary>
  /// Fills the template variables TARGETNAME and TARGETTYPE. For example, Executable with target
  /// "demo" gives TARGETNAME=demo and TARGETTYPE=APP. A target type not listed in the switch leaves
  /// TARGETTYPE out of the dictionary.
  /// </summary>
  internal static void WriteMakefile(IProjectEditContext ctx, string projectPath, string targetname, ProjectTargetType targetType, string makeFileRelPath)
  {
    string path = Path.Combine(projectPath, makeFileRelPath);
    Dictionary<string,string> dic = new Dictionary<string, string>();
    dic["TARGETNAME"] = targetname;
    switch (targetType)
    {
      case ProjectTargetType.Executable: dic["TARGETTYPE"]=AppTargetType; break;
      case ProjectTargetType.StaticLibrary: dic["TARGETTYPE"]=StaticTargetType; break;
      case ProjectTargetType.SharedLibrary: dic["TARGETTYPE"]=SharedTargetType; break;
    }
    ProjectWizardBase.ExpandTemplate("Makefile", path, dic, null, ":=");
    ctx.AddFile(path);
  }

  /// <summary>
  /// Cancelling the dialog throws OperationCanceledException, so the caller gets no settings
  /// object.
  /// </summary>
  public BuildSubsystemSettingsBase CreateSettings(ProjectContext3 state, IProjectConfiguration config, IMakeConfiguration makeConfig)
  {
    MakeProjectSetupForm dlg = new MakeProjectSetupForm(state.ProjectDirectory, state.ToolchainKind, state.DefaultRemoteHost, true, state.Toolchain2);
    if (dlg.ShowDialog() != DialogResult.OK)
      throw new OperationCanceledException();

    using (IProjectEditContext ctx = config.GetEditContext(null))
    {
      // Resolves the dialog's makefile path against the project directory before it is used to
      // open or create the project.
      string makeFilePath = PathUtils.Normalize(state.ProjectDirectory, dlg.MakefilePath, false);
      MakeProject mu;
      if (dlg.UseExistingMakefile)
        mu = new MakeProject(state.ProjectDirectory, makeFilePath);
      else
          mu = CreateMakefileProject(ctx, state.ProjectDirectory, Path.GetFileNameWithoutExtension(config.OutputPath), ProjectTargetType.Executable, makeFilePath);

      ctx.AddFile(dlg.MakefilePath);
      ProbeBase.CompilerFlagsInfo pbs;
      // Windows toolchains are queried with GetToolchainInfo and all others with
      // ValidateCompilerFlags, each given the same ToolchainContext. The casts to ProjectContext4
      // throw if state is not one.
      if (state.ToolchainKind == BSPEngine.ToolchainType.Windows)
          pbs = WindowsProjectSubsystem.GetToolchainInfo(new ToolchainContext(((ProjectContext4)state).DefaultHostContext, state.AlternateHostContext, ((ProjectContext4)state).CommandTransformer, dlg.SelectedToolchain, BSPEngine.ToolFlags.Default, state.TargetOutputPath, state.ExecutablePath, null, null, false));
      else
        pbs = LinuxProjectSubsystem.ValidateCompilerFlags(new ToolchainContext(((ProjectContext4)state).DefaultHostContext, state.AlternateHostContext, ((ProjectContext4)state).CommandTransformer, dlg.SelectedToolchain, BSPEngine.ToolFlags.Default, state.TargetOutputPath, state.ExecutablePath, null, null, false));

      return mu.CreateSubsystemSettings(ctx, makeConfig, true, dlg.SelectedToolchain, BSPEngine.ToolFlags.Default, pbs, state.ToolchainKind, null, null, null, state.DefaultRemoteHost);
    }
  }

  public string Key { get { return "VisualKernel will maintain a Makefile built with GNU Make. VisualKernel will allow configuring various Makefile settings in this dialog, keep the IntelliSense settings synchronized and automatically update the makefile to reflect the list of source files in your project."; } }

  public override string ToString() { return "GNU Make"; }

}

/// <summary>
/// Holds one configuration's make settings and session. It derives the output and linker script
/// paths from the makefiles, and hands out the runner, the configurator and coverage data.
/// </summary>
class MakeBuildInstance : IBuildStepHost, IResourceHolder, IDisposable, ICodeCoverageSource, PathProvider
{
  private MakeBuildSubsystemSettings m_Settings;
  protected ProjectInfo2 BuildContext;
  public bool IsEnabled { get { return true; } }

  /// <summary>
  /// BuildDirectory and LinkerScriptPath are valid only once IsInitialized is true. A default
  /// struct starts with it false.
  /// </summary>
  struct MakeCache
  {
    public bool IsInitialized;
    public string BuildDirectory,LinkerScriptPath;
  }

  private MakeCache m_PathCache;
  private IRemoteSession m_Session;
  public const string MakeExecutablePath = @"$(VISUALGDB_DIR)/make.exe";

  /// <summary>
  /// The directory part of the makefile path, placed under $(SourceDir). For example,
  /// "sub/dir/Makefile" gives "$(SourceDir)/sub/dir", and "Makefile" alone gives "$(SourceDir)".
  /// Either slash kind counts as a separator.
  /// </summary>
  public string OutputDirectory
  {
    get
    {
      if (m_Settings.MakeFilePathRelativeToSourceDir == null)
        return "$(SourceDir)";
      int idx = m_Settings.MakeFilePathRelativeToSourceDir.LastIndexOfAny(new char[] { '\\', '/' });
      if (idx == -1)
        return "$(SourceDir)";
      return "$(SourceDir)/" + m_Settings.MakeFilePathRelativeToSourceDir.Substring(0, idx);
    }
  }

  public MakeBuildInstance(ProjectInfo2 buildContext, MakeBuildSubsystemSettings settings, IRemoteSession session)
  {
    m_Settings = settings;
    m_Session = session;
    BuildContext = buildContext;
  }

  public void Dispose()
  {
  }

  public virtual BuildRunner GetEnvironment(ProjectContext4 context)
  {
    return new MakeCommandRunner(context, m_Settings);
  }

  /// <summary>
  /// Both parts are translated only when replacements is given. Path.Combine returns the makefile
  /// part alone if it is rooted.
  /// </summary>
  public static string CombineMakefilePath(string projectDir, string makefile, VariableManager replacements)
  {
    return Path.Combine(replacements != null ? replacements.TranslatePath(projectDir): projectDir, replacements != null ? replacements.TranslatePath(makefile) : makefile);
  }

  /// <summary>
  /// Joins the flags file's binary directory and the Makefile's target name with "/", after
  /// trimming both. For example, " Debug " and "app " give "Debug/app". elfPath receives
  /// LINKER_SCRIPT and is null when the flags file lacks it.
  /// </summary>
  string GetMakefileDeclaredOutput(string projectDir, VariableManager replacements, out string elfPath)
  {
    Makefile makeFile, makeFlags;
    ReadMakeFiles(projectDir, replacements, out makeFile, out makeFlags);

    string target = makeFile.GetVariableValue(ProjectVariableNames.TargetName, 0, -1);
    if (target == null) throw new Exception("Missing " + ProjectVariableNames.TargetName + " statement in " + makeFile.FilePath);
    string build = makeFlags.GetVariableValue(ProjectVariableNames.BinaryDir, 0, -1);
    if (build == null) throw new Exception("Missing " + ProjectVariableNames.BinaryDir + " statement in " + makeFlags.FilePath);
    elfPath = makeFlags.GetVariableValue("LINKER_SCRIPT", 0, -1);
    return string.Format("{0}/{1}",build.Trim(),target.Trim());
  }

  /// <summary>
  /// The flags file path is derived from the makefile path and the configuration name. Both files
  /// must exist, or an exception names the missing one.
  /// </summary>
  private void ReadMakeFiles(string projectDir, VariableManager replacements, out Makefile makeFile, out Makefile makeFlags)
  {
    string makeFilePath = CombineMakefilePath(projectDir, m_Settings.MakeFilePathRelativeToSourceDir, replacements);
    string makeFlagsPath = MakeBuildSubsystem2.CombineMakefilePath(makeFilePath, m_Settings.MakeConfigurationName);
    if (!File.Exists(makeFilePath)) throw new Exception("Missing Makefile: " + makeFilePath);
    if (!File.Exists(makeFlagsPath)) throw new Exception("Missing make flags file: " + makeFlagsPath);
    makeFile = new Makefile(makeFilePath, (string[])null);
    makeFlags = new Makefile(makeFlagsPath, (string[])null);
  }

  /// <summary>
  /// The paths are computed once per instance; later calls return the cache even if the makefiles
  /// change. IsInitialized is set only after every read succeeds, so a failed attempt is retried on
  /// the next call.
  /// </summary>
  private void UpdatePathCache(IRemoteSession session, VariableManager replacements)
  {
    if (!m_PathCache.IsInitialized)
    {
      string makefilePath = CombineMakefilePath(session.ProjectName, this.m_Settings.MakeFilePathRelativeToSourceDir, replacements);
      if (!File.Exists(makefilePath)) throw new Exception("Missing makefile: " + makefilePath);

      string elfPath;
      // Prefixes $(BuildDir), so "Debug/app" becomes "$(BuildDir)/Debug/app".
      string outputLocation = "$(BuildDir)/" + GetMakefileDeclaredOutput(session.ProjectName, replacements, out elfPath);
      m_PathCache.BuildDirectory = outputLocation;
      // Without LINKER_SCRIPT, LinkerScriptPath stays null, and GetLinkerScriptPath returns null.
      if (elfPath != null)
        m_PathCache.LinkerScriptPath = "$(BuildDir)/" + elfPath;
      m_PathCache.IsInitialized = true;
    }
  }

  /// <summary>
  /// Returns the cached output location, using the session's project name as the project directory.
  /// </summary>
  public virtual string ComputeCommand(IRemoteSession session, VariableManager replacements, SourceDirMapping mappings, IDELevelProjectInfoForBuilding ideinfo)
  {
    UpdatePathCache(session, replacements); 
    return m_PathCache.BuildDirectory;
  }

  /// <summary>
  /// The make property page is always added. The test framework page needs the admin feature flag,
  /// a session that is not an EmbeddedProjectSubsystem, and a subsystem the page supports.
  /// </summary>
  public virtual void Apply(IDataSink lst)
  {
      lst.Add(new MakeBuildPropertyPage.Stub());
    
    if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
      if (!(m_Session is EmbeddedProjectSubsystem))
        if (!TestFrameworkPropertyPage.IsUnsupportedProjectSubsystem(m_Session))
          lst.Add(new TestFrameworkPropertyPage.Stub());
  }

  /// <summary>
  /// Leaves the command unchanged and reports it as not handled.
  /// </summary>
  public void Prepare(VariableManager replacements, SourceDirMapping mappings, IDELevelProjectInfoForBuilding ideinfo, ref string command, out bool handled)
  {
    handled = false;
  }

  public void Register(BuildDirectoryOption option)
  {
    option.SetDirectoryOverride("$(BuildDir)", false);
  }

  public void Finish(IBuildMessageSource source, ProjectContext4 context)
  {
  }

  public virtual BSPEngine.ToolchainKey ToolchainKey { get { return m_Settings.ToolchainID; } }

  public string MakefilePath { get { return m_Settings.MakeFilePathRelativeToSourceDir; } }

  public virtual IToolchainConfigurator CreateStep(ProjectContext4 host, IBuildContext2 buildContext, object state)
  {
    return new MakeBuildSubsystem2(host, this, m_Settings, state as MakeBuildState);
  }

  /// <summary>
  /// Any failure, including a missing Makefile or flags file, returns null instead of coverage
  /// data.
  /// </summary>
  public CodeCoverageInfo GetCoverage(ProjectContext4 host)
  {
    try
    {
      Makefile makeFile, makeFlags;
      ReadMakeFiles(m_Session.ProjectName, host.CommandTransformer, out makeFile, out makeFlags);
      BSPEngine.ToolFlagsExtendedLinkerGroups flg = makeFlags.GetExtendedLinkerFlags();

      string runtimeDir = null;
      // Splits on single spaces and takes the first -fprofile-dir= token. For example, "-O2
      // -fprofile-dir=/tmp/cov" gives "/tmp/cov". Without such a token the runtime directory stays
      // null.
      string[] text1 = (flg.COMMONFLAGS ?? "").Split(new char[1]
              {' '});
      foreach (string str in text1)
      {
          if (str.StartsWith("-fprofile-dir="))
          {
              runtimeDir = str.Substring("-fprofile-dir=".Length);
              break;
          }
      }


      string target = makeFlags.GetVariableValue(ProjectVariableNames.BinaryDir, 0, -1);
      if (target == null) throw new Exception("Missing " + ProjectVariableNames.BinaryDir + " statement in " + makeFlags.FilePath);

      return new CodeCoverageInfo()
      {
          BuildTimeDirectoryIsLocal = false,
          Directories = new CoverageDirectorySet()
          {
              BaseDirectoryOnWindowsMachine = host.ProjectFolder,
              BuildTimeDirectoryOnBuildMachine = host.ExecutablePath + "/" + target,
              RunTimeDirectoryOnTarget = runtimeDir
          },
      };
    }
    catch { return null; }
  }

  /// <summary>
  /// Shares the path cache with ComputeCommand, so whichever runs first reads the makefiles for
  /// both.
  /// </summary>
  public virtual string GetLinkerScriptPath(ProjectContext4 host)
  {
    UpdatePathCache(host.GetBackendAs<IRemoteSession>(), host.CommandTransformer); 
    return m_PathCache.LinkerScriptPath;
  }
}

/// <summary>
/// Runs GNU Make for build and clean with arguments taken from the settings it shares with
/// MakeBuildInstance.
/// </summary>
class MakeCommandRunner : BuildInstanceBase, BuildRunner, IDisposable
{
  private MakeBuildSubsystemSettings m_Settings;

  public MakeCommandRunner(ProjectContext4 context, MakeBuildSubsystemSettings settings) : base(context)
  {
    m_Settings = settings;
  }

  /// <summary>
  /// Hook for subclasses. It runs after the standard arguments are appended and before the command
  /// executes.
  /// </summary>
  protected virtual void ApplyCommandOptions(CommandLineAction bi, bool cleanOnly) { }

  /// <summary>
  /// Arguments are appended in a fixed order: -f, CONFIG=, clean, the extra arguments, then the
  /// hook. For example, "sub/build.mk" with configuration "Debug" when cleaning gives "-f build.mk
  /// CONFIG=Debug clean". The template is cloned so these additions never reach the stored
  /// settings.
  /// </summary>
  private bool ExecuteActions(bool isClean)
  {
    CommandLineAction cla = m_Settings.MakeCommandTemplate.Clone();
    cla.WorkingDirectory = "$(BuildDir)";
    // -f is omitted for a file named "Makefile", because GNU Make looks for that name by default.
    // Only the file name is passed, resolved from the working directory.
    if (!string.IsNullOrEmpty(m_Settings.MakeFilePathRelativeToSourceDir) && Path.GetFileName(m_Settings.MakeFilePathRelativeToSourceDir)!="Makefile")
      cla.AppendArguments("-f " + Path.GetFileName(m_Settings.MakeFilePathRelativeToSourceDir));
    if (!string.IsNullOrEmpty(m_Settings.MakeConfigurationName))
        cla.AppendArguments("CONFIG=" + m_Settings.MakeConfigurationName);
    if (isClean)
      cla.AppendArguments("clean");
    if (!string.IsNullOrEmpty(m_Settings.AdditionalMakeArguments))
      cla.AppendArguments(m_Settings.AdditionalMakeArguments);
    ApplyCommandOptions(cla, isClean);
    // Translated to the host's path form so the existence check below looks at the right place.
    string workDirLinuxForm = Services.CommandTransformer.TranslatePath(cla.WorkingDirectory);
    RemoteHostSettings rh = cla.RemoteHost;
    // Non-embedded projects ignore the template's host and use the default one. Embedded projects
    // translate the template's host profile.
    if(!Services.IsEmbeddedProject)
        rh = Services.DefaultRemoteHost;
    else
      rh = Services.CommandTransformer.TranslateProfile(rh);
    TargetController lcr = Services.GetRemoteHost(rh, false);
    // A clean with no build directory counts as success. If no host controller is found, the check
    // is skipped and make runs anyway.
    if (lcr != null && !lcr.FileExists(workDirLinuxForm) && isClean)
     {
       Services.WriteLine("Directory " + workDirLinuxForm + " does not exist. Skipping clean actions.", OutputLineType.Info);
       return true;
     }

    return Services.ExecuteCommand(cla, BuildCommandKind.Build, CommandFlags.None, true);
  }
  public virtual bool Build(bool afterSettingsUpdated, EventWaitHandle exitRequested)
  {
    return ExecuteActions(false);
  }

  public virtual bool Clean(EventWaitHandle exitRequested)
  {
    return ExecuteActions(true);
  }

  public void Dispose() {}

  public bool IsCancellable { get { return true; } }

  /// <summary>
  /// Points the updater at the makefile's full, translated path.
  /// </summary>
  public virtual IMakeFileUpdater CreateMakefileUpdater(string reason)
  {
    string replaced = MakeBuildInstance.CombineMakefilePath(Services.ProjectDirectory, m_Settings.MakeFilePathRelativeToSourceDir, Services.CommandTransformer);
    return new PathSubstituterBase(replaced);
  }
}
