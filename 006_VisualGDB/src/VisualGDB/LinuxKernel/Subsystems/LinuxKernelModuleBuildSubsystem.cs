/*
 * Builds a Linux kernel module through the kernel's own make system (kbuild).
 * LinuxKernelModuleBuildSubsystem turns a project's build settings into a
 * LinuxKernelModuleBuilder. The builder in turn creates a LinuxKernelModuleBuildAction for build
 * and clean runs, and a LinuxKernelModuleBuildEnvironment for compiler flags and IntelliSense. All
 * three share the same settings object. The builder also caches the module name read from the
 * Makefile's KERNEL_MODULE_NAME and any custom kernel project it has loaded. A build runs make
 * with -C set to the kernel header directory and M=$(BuildDir), then downloads the resulting .ko
 * into the local build directory, together with the .o when there is no separate build host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using GalleRio;
using VisualGDB;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;
using static VisualGDB.Backend.UserProjectTemplate;
using VisualGDB.LinuxKernel;
using VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel;
using VisualGDB.LinuxKernel.Subsystems;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using Path = System.IO.Path;

namespace VisualGDB.LinuxKernel.Subsystems
{
    /// <summary>
    /// Cross-compilation options that BuildCrossCompileArguments turns into make arguments:
    /// Architecture becomes ARCH=, Prefix becomes CROSS_COMPILE=, and EnvironmentSetupFile is added
    /// to the command's environment setup files.
    /// </summary>
    public class LinuxKernelCrossCompilationSettings
    {
        public string Architecture, Prefix, EnvironmentSetupFile;
    }

    /// <summary>
    /// Per-configuration module build settings, serialized under the same XML type name that
    /// LinuxKernelModuleBuildSubsystem.Name reports.
    /// </summary>
    [XmlType("com.visualgdb.build.linux.kernel.module")]
    public class LinuxKernelModuleBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        /// <summary>
        /// Makefile path relative to the source directory; its directory part also decides
        /// OutputDirectory, e.g. "mod/Makefile" gives "$(SourceDir)/mod".
        /// </summary>
        public string MakeFilePathRelativeToSourceDir = "Makefile";
        public bool VerboseBuild;
        public string AdditionalMakeArguments;
        /// <summary>
        /// CreateMakeCommand clones this for every make invocation, so appended arguments never
        /// reach the template itself.
        /// </summary>
        public CommandLineAction MakeCommandTemplate;

        public string KernelHeaderDirectory;     //When empty, the build directory of the selected kernel release is used.
        /// <summary>
        /// Only KernelIntelliSenseMode.Enabled lets ResolveStep return a header description file.
        /// </summary>
        public KernelIntelliSenseMode IntelliSenseMode;
        public KernelVersion KernelVersion;
        public string CustomKernelProjectReference; //Path to custom kernel project file relative to the project. Overrides KernelVersion if set.
        public LinuxKernelCrossCompilationSettings CrossCompilationSettings;
    }
}

/// <summary>
/// Registers the module build subsystem: Resolve creates the builder, while the template and
/// settings factory methods return null.
/// </summary>
internal class LinuxKernelModuleBuildSubsystem : IRequestHandler, IValueConverter2, IBuildSettingsProvider
{
    public const string XmlTypeName = "com.visualgdb.build.linux.kernel.module";

    /// <summary>
    /// Throws when the configuration's build settings are of another type; the project subsystem is
    /// passed on to the builder, whose constructor requires a LinuxKernelProjectSubsystem.
    /// </summary>
    public IBuildStepHost Resolve(ProjectInfo2 projectSettings, IRemoteSession advProjectSubsystem)
    {
        LinuxKernelModuleBuildSubsystemSettings bs = projectSettings.ProjectConfiguration.Build as LinuxKernelModuleBuildSubsystemSettings;
        if(bs == null)
            throw new Exception("Invalid VisualKernel settings - expected " + typeof(LinuxKernelModuleBuildSubsystemSettings).Name);            
        return new LinuxKernelModuleBuilder(projectSettings, bs, advProjectSubsystem);
    }

    public string Name { get { return XmlTypeName; } }

    public Type[] SupportedTypes
    {
        get { return new[] { typeof(LinuxKernelModuleBuildSubsystemSettings) }; }
    }

    public Type TargetType
    {
        get { return null; }
    }

    /// <summary>
    /// Ignores the existing settings and starts from defaults, so a converted configuration gets
    /// "Makefile" as its makefile path and no kernel version.
    /// </summary>
    public object Convert(object existingSettings)
    {
        return new LinuxKernelModuleBuildSubsystemSettings();
    }

    public MakeProject CreateProjectTemplate(IVCProject project, string mode, string platform, ProjectTargetType type, string makefileSourceDir = "Makefile")
    {
        return null;
    }

    public BuildSubsystemSettingsBase CreateSettings(ProjectContext3 context, IProjectConfiguration configuration, IMakeConfiguration am)
    {
        return null;
    }

    public string Key
    {
        get { return "VisualKernel will maintain a Makefile based on the Linux Kernel Module build environment."; }
    }

    public override string ToString()
    {
        return "Linux Kernel Module (GNU Make)";
    }
}

/// <summary>
/// Per-project builder holding the module settings, the owning kernel project subsystem and an
/// optionally referenced custom kernel project; it creates build actions and build environments and
/// supplies kernel paths and the module name.
/// </summary>
internal class LinuxKernelModuleBuilder : EmbeddedReleaseInfo, IStepHost, IBuildStepHost, IResourceHolder, IDisposable, IStepHostWithFlag
{
    public const string ModuleNameFileName = "KernelModuleName.txt";

    public bool IsEnabled { get { return true; } }

    /// <summary>
    /// Returns the path of a file describing kernel headers for IntelliSense, or null, and puts the
    /// release's local source directory in the out value. When no customized header file exists and
    /// creation is allowed, it indexes the kernel sources and writes the result to
    /// KernelJalsaVio.txt in that directory. If the local sources lack a top-level Makefile, a
    /// configuration dialog is shown first; cancelling it returns null. Any exception gives null
    /// for both values.
    /// </summary>
    public string ResolveStep(ProjectContext4 context, bool cppCreationSettingsProvider, out string senseFileContents)
    {
        senseFileContents = null;
        try
        {
            using (KernelReleaseStore kernelSources = new KernelReleaseStore(context.GetRemoteHost(m_AdvSubsystem.BuildHost, false)))
            {
                KernelRelease vks = kernelSources.GetFullSettings(m_Settings.KernelVersion, false);
                // A missing release, or any mode other than Enabled, ends here with both results
                // null.
                if (vks == null || m_Settings.IntelliSenseMode != KernelIntelliSenseMode.Enabled)
                    return senseFileContents = null;

                senseFileContents = vks.LocalSourceDirectory;
                string customifiedHeaders = kernelSources.GetCustomizedHeaders(vks);
                if (customifiedHeaders == null && cppCreationSettingsProvider)
                {
                    if (!kernelSources.KernelJalsaVioHeaders.FileExists(kernelSources.KernelJalsaVioHeaders.ConcatPathComponents(vks.LocalSourceDirectory, "Makefile")))
                        using (KernelIntelliSenseConfiguration dlg = new KernelIntelliSenseConfiguration())
                            if (dlg.ShowDialog() != DialogResult.OK) return null;

                    var ss = HostHelpers.AppServices.ExecuteSafe<JalsaVioIndex.ScanResult>(task => kernelSources.PrepareIntelliSense(vks, task), "Indexing kernel sources...", 0, new string[] { "Indexing kernel sources" });
                    // When indexing yields no result, customifiedHeaders stays null, and null is
                    // what gets returned.
                    if (ss != null)
                        kernelSources.KernelJalsaVioHeaders.WriteAllText(customifiedHeaders = kernelSources.KernelJalsaVioHeaders.ConcatPathComponents(vks.LocalSourceDirectory, "KernelJalsaVio.txt"), ss.ToSenseFile());
                }

                return customifiedHeaders;
            }
        }
        catch
        {
            senseFileContents = null;
            return null;
        }
    }

    /// <summary>
    /// Lazily loads the custom kernel project named by CustomKernelProjectReference, resolved
    /// against the project directory, and keeps its context in m_AdvProject until Dispose. Returns
    /// null when no reference is set; throws when the file is missing or the project's build
    /// subsystem is not a CustomKernelBuilder.
    /// </summary>
    private CustomKernelBuilder PrjType
    {
        get
        {
            if (string.IsNullOrEmpty(m_Settings.CustomKernelProjectReference))
                return null;

            if (m_AdvProject == null)
            {
                string file = Path.Combine(m_ProjectPathString, m_Settings.CustomKernelProjectReference);
                if (!File.Exists(file))
                    throw new Exception("Cannot find custom kernel project settings file: " + file);
                file = Path.GetFullPath(file);

                VisualGDBProjectSettings2 ps = SettingsSerializers.LoadProjectSettings(new ProjectSettingsFileInfo(file));
                m_AdvProject = new ProjectContext3(ps, null, null, false, null, DeploymentStage.None, null);
            }

            var ret = m_AdvProject.GetBuildSubsystemAs<CustomKernelBuilder>(false);
            if (ret == null)
                throw new Exception("The custom kernel project referenced by this project is not a custom kernel project");
            return ret;
        }
    }

    /// <summary>
    /// Context of the referenced custom kernel project, created by PrjType and released by Dispose.
    /// </summary>
    ProjectContext3 m_AdvProject;
    readonly string m_ProjectPathString;

    /// <summary>
    /// Throws unless the project subsystem is a LinuxKernelProjectSubsystem, because hosts, project
    /// paths and Makefile loading all go through it.
    /// </summary>
    public LinuxKernelModuleBuilder(ProjectInfo2 projectSettings, LinuxKernelModuleBuildSubsystemSettings settings,
        IRemoteSession advProjectSubsystem)
    {
        m_IDEProject = projectSettings;
        m_ProjectPathString = Path.GetDirectoryName(projectSettings.ProjectSettings2.SavedFileName);
        m_Settings = settings;
        m_AdvSubsystem = advProjectSubsystem as LinuxKernelProjectSubsystem;
        if(m_AdvSubsystem == null)
            throw new Exception("Building Linux kernel modules requires Linux Kernel project subsystem");
    }

    public BuildRunner GetEnvironment(ProjectContext4 context)
    {
        return new LinuxKernelModuleBuildAction(context, m_Settings, this, m_AdvSubsystem);
    }

    public void Apply(IDataSink propertyPageContainer)
    {
        propertyPageContainer.Add(new LinuxKernelModuleBuildSettingsPage.Stub());
    }

    /// <summary>
    /// Directory of the module Makefile under $(SourceDir); a null path, or one with no slash or
    /// backslash, gives $(SourceDir) itself.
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

    /// <summary>
    /// The build output is the module's .ko in the build directory, e.g. module name hello gives
    /// $(BuildDir)/hello.ko.
    /// </summary>
    public string ComputeCommand(IRemoteSession session, VariableManager psEarly, SourceDirMapping pathMapping, IDELevelProjectInfoForBuilding prjInfoFromIDE)
    {
        return "$(BuildDir)/" + GetModuleName(psEarly) + ".ko";
    }

    /// <summary>
    /// Reads KERNEL_MODULE_NAME from the Makefile on the first call and caches it; a null result is
    /// not cached, so the Makefile is read again on the next call.
    /// </summary>
    public string GetModuleName(VariableManager psEarly)
    {
        if (m_ModuleName == null)
        {
            Makefile makeFile = LoadMakefile(psEarly);
            m_ModuleName = makeFile.GetVariableValue("KERNEL_MODULE_NAME", 0, -1);
        }
        return m_ModuleName;
    }

    /// <summary>
    /// When the project subsystem's IsDisposed is true (valid build host and DirectAccessDirectory
    /// set), the Makefile text is downloaded from the remote ProjectPath. Otherwise the local copy
    /// under the subsystem's local directory is used, and it must exist.
    /// </summary>
    public Makefile LoadMakefile(VariableManager psEarly)
    {
        string linuxProjectDir = m_AdvSubsystem.ProjectName, fileNameSent;
        Makefile ret;
        if (m_AdvSubsystem.IsDisposed)
        {
            fileNameSent = m_AdvSubsystem.ProjectPath + "/" + m_Settings.MakeFilePathRelativeToSourceDir;
            using (TargetController host = HostHelpers.AppServices.HostConnectionFactory.OpenTarget(m_AdvSubsystem.HostSettings, AccessFlags8.None, null))
                ret = new Makefile(fileNameSent, host.DownloadText(fileNameSent).Split('\n'));
        }
        else
        {
            string makefile = MakeBuildInstance.CombineMakefilePath(linuxProjectDir, m_Settings.MakeFilePathRelativeToSourceDir, psEarly);
            if (!File.Exists(makefile))
                throw new Exception("Missing makefile: " + makefile);
            return new Makefile(makefile, (string[])null);
        }

        return ret;
    }

    public BSPEngine.ToolchainKey ToolchainKey
    {
        get { return default(BSPEngine.ToolchainKey); }
    }

    public void Prepare(VariableManager psEarly, SourceDirMapping pathMapping, IDELevelProjectInfoForBuilding prjInfoFromIDE, 
        ref string archivedFile, out bool archivedFileIsDynamic)
    {
        archivedFileIsDynamic = false;
    }

    public void Register(BuildDirectoryOption option)
    {
        option.SetDirectoryOverride("$(BuildDir)", false);
    }

    public void Finish(IBuildMessageSource source, ProjectContext4 context)
    {
    }

    public void Dispose()
    {
        if (m_AdvProject != null)
        {
            m_AdvProject.Dispose();
            m_AdvProject = null;
        }
    }

    #region Template generation

    /// <summary>
    /// Writes the kbuild Makefile: KERNEL_MODULE_NAME and the object list, obj-m naming the module
    /// object, its -y composite object list, and ccflags-y. A null ccflags falls back to
    /// BuildSettings2.GetDefaultCCFlags(true). GetModuleName and GetCompilerFlags later read
    /// KERNEL_MODULE_NAME and ccflags-y back from this file.
    /// </summary>
    public static void WriteMakefile(TextWriter writer, string kernelModuleName, string objectFilelist, BuildSettings2 ccflags)
    {
        writer.WriteLine(String.Format("#Generated by {0} [{1}].", "VisualKernel", "http://product-site.example/"));
        writer.WriteLine("#Use VisualKernel Project Properties to edit.");
        writer.WriteLine("");
        writer.WriteLine("{0} := {1}", KernelModuleNameKey, kernelModuleName);
        writer.WriteLine("KERNEL_MODULE_OBJECT_FILE_LIST := " + objectFilelist);
        writer.WriteLine("");
        writer.WriteLine("obj-m := $(KERNEL_MODULE_NAME).o");
        writer.WriteLine("$(KERNEL_MODULE_NAME)-y += $(KERNEL_MODULE_OBJECT_FILE_LIST)");
        if(ccflags == null)
            ccflags = BuildSettings2.GetDefaultCCFlags(true);
        writer.WriteLine("ccflags-y := " + ccflags.m_Value);
        writer.WriteLine("");
    }

    /// <summary>
    /// Generates a minimal module source with empty init and exit functions named after the module;
    /// e.g. hello gives hello_init and hello_exit, registered through module_init and module_exit.
    /// </summary>
    public static string GenerateModuleSource(string kernelModuleName)
    {
        StringBuilder ss = new StringBuilder();

        ss.AppendLine("#include <linux/init.h>");
        ss.AppendLine("#include <linux/module.h>");
        ss.AppendLine("MODULE_LICENSE(\"Proprietary\");");
        ss.AppendLine("");
        ss.AppendLine(string.Format("static int __init {0}_init(void)", kernelModuleName));
        ss.AppendLine("{");
        ss.AppendLine("\treturn 0;");
        ss.AppendLine("}");
        ss.AppendLine(string.Format("static void __exit {0}_exit(void)", kernelModuleName));
        ss.AppendLine("{");
        ss.AppendLine("}");
        ss.AppendLine("");
        ss.AppendLine(string.Format("module_init({0}_init);", kernelModuleName));
        ss.AppendLine(string.Format("module_exit({0}_exit);", kernelModuleName));
        return ss.ToString();
    }

    #endregion Template generation

    /// <summary>
    /// A null release falls back to $(uname -r), which the shell on the host expands to the running
    /// kernel's release.
    /// </summary>
    public static string GetKernelBuildPath(KernelVersion kv) { return string.Format("/lib/modules/{0}/build", kv.Release ?? "$(uname -r)"); }

    /// <summary>
    /// A referenced custom kernel project supplies its build source directory; otherwise the
    /// standard module build path of the selected release is used.
    /// </summary>
    public string DefaultKernelHeaderPath
    {
        get
        {
            CustomKernelBuilder linux = PrjType;
            if (linux != null)
                return linux.BuildSourceDirectory;

            return GetKernelBuildPath(m_Settings.KernelVersion);
        }
    }

    /// <summary>
    /// An explicit KernelHeaderDirectory takes precedence over DefaultKernelHeaderPath;
    /// CreateMakeCommand expands variables in the result and passes it to make -C.
    /// </summary>
    public string KernelHeaderPath { get { return string.IsNullOrEmpty(m_Settings.KernelHeaderDirectory) ? DefaultKernelHeaderPath : m_Settings.KernelHeaderDirectory; } }

    /// <summary>
    /// Delegates to the custom kernel project when one is referenced, passing its loaded context;
    /// otherwise looks up the selected release in the store.
    /// </summary>
    public KernelRelease GetKernelRelease(KernelReleaseStore provider, ProjectContext4 context, string dir)
    {
        CustomKernelBuilder linux = PrjType;
        if (linux != null)
            return linux.GetKernelRelease(provider, m_AdvProject, dir);
        return provider.GetFullSettings(m_Settings.KernelVersion, true);
    }

    /// <summary>
    /// Looks up the selected release in the build host's release store and returns its related
    /// distro id; a missing release or any exception gives null.
    /// </summary>
    public string EmbeddedDistroId
    {
        get
        {
            try
            {
                using (KernelReleaseStore prov = new KernelReleaseStore(m_AdvSubsystem.BuildHost))
                {
                    var vk = prov.GetFullSettings(m_Settings.KernelVersion, false);
                    return vk == null ? null : vk.RelatedEmbeddedDistroID;
                }
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// For a custom kernel project, its source info is returned with Host and UserName expanded in
    /// that project's variable context. Otherwise the fields carry the selected release's build and
    /// local source directories. Port is filled by inspecting the kernel binary only when the store
    /// updates IntelliSense settings.
    /// </summary>
    public ConnectionInfo GetKernelSourceInfo(KernelReleaseStore provider)
    {
        CustomKernelBuilder ak = PrjType;
        if (ak != null)
        {
            var ai = ak.GetKernelSourceInfo(provider);
            ai.Host = m_AdvProject.CommandTransformer.ExpandVariables(ai.Host);
            ai.UserName = m_AdvProject.CommandTransformer.ExpandVariables(ai.UserName);
            return ai;
        }
        var rel = provider.GetFullSettings(m_Settings.KernelVersion, true);
        var info = new ConnectionInfo { Host = (rel == null ? null : rel.BuildSourceDirectory), UserName = (rel == null ? null : rel.LocalSourceDirectory), UseTls = provider.UpdateIntelliSenseSettings };
        if (provider.UpdateIntelliSenseSettings)
            info.Port = KernelBinaryInspector.Inspect(rel);
        return info;
    }

    /// <summary>
    /// Returns the cross-compile make arguments, each with a leading space, and adds any
    /// environment setup file to env, creating env and its list when needed. Example: Architecture
    /// arm and Prefix arm-linux-gnueabihf- give " ARCH=arm CROSS_COMPILE=arm-linux-gnueabihf-";
    /// null settings give an empty string.
    /// </summary>
    static internal string BuildCrossCompileArguments(LinuxKernelCrossCompilationSettings cc, ref ModifiedEnvirionment env)
    {
        if (cc == null)
            return "";

        if (!string.IsNullOrEmpty(cc.EnvironmentSetupFile))
        {
            if (env == null)
                env = new ModifiedEnvirionment();
            if (env.EnvironmentSetupFiles == null)
                env.EnvironmentSetupFiles = new List<string>();
            env.EnvironmentSetupFiles.Add(cc.EnvironmentSetupFile);
        }

        string ret = "";

        if (!string.IsNullOrEmpty(cc.Architecture))
            ret += " ARCH=" + cc.Architecture;
        if (!string.IsNullOrEmpty(cc.Prefix))
            ret += " CROSS_COMPILE=" + cc.Prefix;
        return ret;
    }

    public LinuxKernelCrossCompilationSettings CrossCompilationSettings { get { return m_Settings.CrossCompilationSettings; } }

    public IToolchainConfigurator CreateStep(ProjectContext4 context, IBuildContext2 buildContext, object extraProperties)
    {
        return new LinuxKernelModuleBuildEnvironment(context, this, m_Settings, extraProperties as PendingBuildChanges);
    }

    public string LocalProjectDirectory
    {
        get { return m_AdvSubsystem.ProjectName; }
    }

    /// <summary>
    /// KernelModuleName.txt in the IDE project folder rather than in the build directory.
    /// </summary>
    public string ModuleNameFilePath { get { return Path.Combine(m_IDEProject.ProjectFolder, ModuleNameFileName); } }
    public bool IsReadOnly { get { return true; } }

    public string CustomKernelProjectPath { get { return m_Settings.CustomKernelProjectReference; } }

    /// <summary>
    /// Returns the full path of the last downloaded module file, whose name DownloadFile recorded
    /// in the module name file. Throws, asking for a rebuild, when either file is missing.
    /// </summary>
    public string ReadModuleNameFilePath()
    {
        if (!File.Exists(ModuleNameFilePath))
            throw new Exception("Missing " + ModuleNameFilePath + ". Please rebuild your project.");
        string sourceFile = Path.Combine(m_IDEProject.ProjectFolder, File.ReadAllText(ModuleNameFilePath));
        if (!File.Exists(sourceFile))
            throw new Exception("Missing " + sourceFile + ". Please rebuild your project.");
        return sourceFile;
    }

    internal const string KernelModuleNameKey = "KERNEL_MODULE_NAME";

    /// <summary>
    /// The module's make command for a kernel build request (the build or clean of the module).
    /// </summary>
    public CommandLineAction CreateBuildCommand(KernelBuildCommandArguments arguments)
    {
        return CreateMakeCommand(new MakeCommandContext { BuildContext = arguments.Context, IsCleanOperation = arguments.Clean, VerboseBuild = arguments.VerboseMake });
    }

    /// <summary>
    /// Builds the make command from the settings template: working directory $(BuildDir), -C with
    /// the expanded kernel header path, M=$(BuildDir), the cross-compile arguments, and the clean
    /// or modules target. Example: -C "/lib/modules/5.10/build" M="$(BuildDir)" ARCH=arm modules. A
    /// missing header directory only produces a warning, and the command is still returned.
    /// </summary>
    public CommandLineAction CreateMakeCommand(MakeCommandContext context)
    { 
        CommandLineAction ret = m_Settings.MakeCommandTemplate.Clone();
        ret.WorkingDirectory = "$(BuildDir)";
        ProjectContext4 buildContext = context.BuildContext;
        string kernelFilesDir = buildContext.CommandTransformer.ExpandVariables(KernelHeaderPath);
        // Runs test -d through the build context's default host.
        if (!buildContext.DefaultHostContext.Succeeds("test", string.Format("-d \"{0}\"", kernelFilesDir), null, null, null, -1, CommandFlags.None))
            buildContext.WriteLine("Kernel module build directory (" + kernelFilesDir + ") for the selected kernel release does not exist!", OutputLineType.Warning);
        string env = BuildCrossCompileArguments(m_Settings.CrossCompilationSettings, ref ret.Environment);
        ret.AppendArguments(string.Format("-C \"{0}\" M=\"$(BuildDir)\"{1} {2}", kernelFilesDir, env, context.IsCleanOperation ? "clean" : "modules"));
        // An explicit VerboseBuild on the request overrides the setting: true forces V=1, false
        // suppresses it, and null falls back to m_Settings.VerboseBuild.
        if (context.VerboseBuild == true || m_Settings.VerboseBuild && context.VerboseBuild != false)
            ret.AppendArguments("V=1");
        // Additional arguments go last, after any V=1.
        if (!string.IsNullOrEmpty(m_Settings.AdditionalMakeArguments))
            ret.AppendArguments(m_Settings.AdditionalMakeArguments);

        return ret;
    }

    #region Persisted data

    /// <summary>
    /// The same settings instance is passed to the build action and the build environment, so all
    /// of them see the same values.
    /// </summary>
    LinuxKernelModuleBuildSubsystemSettings m_Settings;
    ProjectInfo2 m_IDEProject;

    LinuxKernelProjectSubsystem m_AdvSubsystem;
    /// <summary>
    /// Cache filled by GetModuleName.
    /// </summary>
    string m_ModuleName;
    #endregion Persisted data
}

/// <summary>
/// Runs a module build or clean on the build context's host, then copies the built module files
/// back to the local build directory.
/// </summary>
internal class LinuxKernelModuleBuildAction : BuildInstanceBase, BuildRunner, IDisposable
{
    public LinuxKernelModuleBuildAction(ProjectContext4 bc, LinuxKernelModuleBuildSubsystemSettings bs,
        LinuxKernelModuleBuilder bss, LinuxKernelProjectSubsystem projectSubsystem) : base(bc)
    {
        m_Settings = bs;
        m_BSS = bss;
        m_ProjectSubsystem = projectSubsystem;
    }

    public bool Build(bool isRebuild, EventWaitHandle ctrlCEvent)
    {
        // A failed make returns false before anything is downloaded.
        if (!MakeRawBuild(false)) return false;
        return ExecuteDownloadOperation();
    }

    bool MakeRawBuild(bool cleanOperation)
    {
        CommandLineAction ac = m_BSS.CreateMakeCommand(new MakeCommandContext { BuildContext = Services, IsCleanOperation = cleanOperation });
        return Services.ExecuteCommand(ac, BuildCommandKind.Build, CommandFlags.None, true);
    }

    /// <summary>
    /// Requires a known local build directory and a module name from the Makefile; a missing name
    /// is written as a Makefile error line and fails the build. With a separate build host only the
    /// .ko is copied; otherwise the .o and then the .ko are copied.
    /// </summary>
    bool ExecuteDownloadOperation()
    {
        if (string.IsNullOrEmpty(Services.BuildDirectory))
            throw new Exception("Build context directory is unknown!");

        string moduleName = m_BSS.GetModuleName(Services.CommandTransformer);
        if (string.IsNullOrEmpty(moduleName))
        {
            Services.WriteLine("Makefile : Error: Cannot read current kernel module name from Makefile. Please add the \"" + LinuxKernelModuleBuilder.KernelModuleNameKey + " := <module name without extension>\" line to Makefile and rebuild your project.", OutputLineType.Raw);
            return false;
        }

        Directory.CreateDirectory(Services.BuildDirectory);
        if (m_ProjectSubsystem.HasBuildHost)
        {
            if (!DownloadFile(moduleName + ".ko")) return false;  
        }
        else
        {
            if (!DownloadFile(moduleName + ".o")) return false;
            if (!DownloadFile(moduleName + ".ko")) return false;
        }

        return true;
    }

    /// <summary>
    /// Copies ExecutablePath/fileName into the local build directory and, on success, records
    /// fileName in the module name file, so after the .o-then-.ko sequence that file names the .ko.
    /// </summary>
    bool DownloadFile(string fileName)
    {
        Services.WriteLine("Downloading " + fileName + " ...", OutputLineType.Info);
        string srcPath = Services.ExecutablePath + "/" + fileName;
        if (!Services.DefaultHostContext.TryDownload(srcPath, Path.Combine(Services.BuildDirectory, fileName), out var output, null))
        {
            Services.WriteLine("Cannot download " + srcPath + ": " + output, OutputLineType.Error);
            return false;
        }
        File.WriteAllText(m_BSS.ModuleNameFilePath, fileName);
        return true;
    }

    public IMakeFileUpdater CreateMakeFileUpdater(string extraCCFlags)
    {
        // Points the updater at the module Makefile under the build context's project directory.
        return new MakefileUpdater.Updater(MakeBuildInstance.CombineMakefilePath(Services.ProjectDirectory, m_Settings.MakeFilePathRelativeToSourceDir, Services.CommandTransformer));
    }

    /// <summary>
    /// A clean is the same make command with the clean target and no download.
    /// </summary>
    public bool Clean(EventWaitHandle ctrlCEvent)
    {
        return MakeRawBuild(true);
    }

    public bool SupportsCancel { get { return true; } }

    public void Dispose()
    {
    }

    private LinuxKernelModuleBuildSubsystemSettings m_Settings;
    private LinuxKernelModuleBuilder m_BSS;
    private LinuxKernelProjectSubsystem m_ProjectSubsystem;
}

/// <summary>
/// Supplies compiler flags and GCC specs for the module, reading and writing ccflags-y in the
/// module Makefile through the builder's LoadMakefile.
/// </summary>
internal class LinuxKernelModuleBuildEnvironment : IToolchainConfigurator, IStateHolder, IDisposable, ILinuxKernelProject
{
    public LinuxKernelModuleBuildEnvironment(ProjectContext4 er, LinuxKernelModuleBuilder les, LinuxKernelModuleBuildSubsystemSettings set, PendingBuildChanges ep)
    {
        m_Adv = er;
        m_LKM = les;
        m_Settings = set;
        m_ExtraBuild = ep;
    }

    public bool RequiresHostBuild
    {
        get { return false; }
    }

    public ManagedToolchain DefaultToolchain
    {
        get { return null; }
    }

    public bool HasToolchain
    {
        get { return true; }
    }

    /// <summary>
    /// Hands the current flags, the expanded kernel header path and the cross-compile settings to
    /// KernelGccSpecsDetector, running it with progress and a toolchain error handler; a null
    /// detection result gives null.
    /// </summary>
    public BSPEngine.RawGCCSpecs GetRawGccSpecs(IBuildContext2 compilerMom)
    {
        BuildSettings2 def = GetCompilerFlags();
        KernelGccSpecsDetector detector = new KernelGccSpecsDetector(m_Adv.DefaultHostContext,
            def, m_Adv.CommandTransformer.ExpandVariables(m_LKM.KernelHeaderPath), m_LKM.CrossCompilationSettings);
        var res = HostHelpers.AppServices.Execute<KernelGccSpecsDetector.DetectionResult>(detector.DetectCompilerSpecs,
            "Detecting kernel module settings...", new ErrorHandler2(DetailedErrorDialog.HandleToolchainException), KernelGccSpecsDetector.ProgressSteps);
        return res == null ? null : res.Specs;
    }

    /// <summary>
    /// Pending flags from the property pages take precedence over the Makefile; otherwise ccflags-y
    /// is read from the Makefile.
    /// </summary>
    public BuildSettings2 GetCompilerFlags()
    {
        if (m_ExtraBuild != null && m_ExtraBuild.CompilationFlags != null)
            return m_ExtraBuild.CompilationFlags;

        Makefile makeFile = m_LKM.LoadMakefile(m_Adv.CommandTransformer);
        return new BuildSettings2() { m_Value = makeFile.GetVariableValue("ccflags-y", 0, -1) };
    }

    public ConfigurationSettings CreateMakefileReader()
    {
        return null;
    }

    public object GetState()
    {
        return new PendingBuildChanges();
    }

    /// <summary>
    /// Writes pending ccflags-y back into the Makefile and saves it. Nothing is written when no
    /// flags are pending, and a null flag value saves the Makefile without changes.
    /// </summary>
    public void SetState(IBuildContext props, object fileSettings)
    {
        PendingBuildChanges cs = TypedCast.Cast<PendingBuildChanges>(fileSettings);
        if (cs.CompilationFlags != null)
        {
            Makefile makeFile = m_LKM.LoadMakefile(props.Project.CommandTransformer);
            if (cs.CompilationFlags.m_Value != null)
                makeFile.UpdateVariable("ccflags-y", cs.CompilationFlags.m_Value, 0, -1);
            makeFile.Save();
        }
    }

    public void Dispose()
    {
    }

    public void UpdateMakefilePath(string oldPath, string newPath, BuildSubsystemSettingsBase settings)
    {
    }

    /// <summary>
    /// Returns the Makefile's ccflags-y with the Makefile path as the only extra flag, or a default
    /// value when there are no flags.
    /// </summary>
    public CompilerFlags2 CreateRunner()
    {
        BuildSettings2 flags = GetCompilerFlags();
        string makefile = MakeBuildInstance.CombineMakefilePath(m_LKM.LocalProjectDirectory, m_Settings.MakeFilePathRelativeToSourceDir, m_Adv.CommandTransformer);
        if (flags == null)
            return default(CompilerFlags2);
        return new CompilerFlags2() { CFlags = flags.m_Value, ExtraFlags = new string[] { makefile } };
    }

    public bool IsSupported
    {
        get { return m_IsSupported; }
    }

    public LinuxKernelCrossCompilationSettings CrossCompilationSettings
    {
        get { return m_Settings.CrossCompilationSettings; }
    }

    public void MergeIncludeDirs(IEnumerable<string> includeDirs, ref object state)
    {
    }

    /// <summary>
    /// Kernel modules take their flags from the Makefile's ccflags-y, so linker settings have
    /// nothing to change here.
    /// </summary>
    public void ApplyCompilerFlags(LinkerSettings settings, string configuration, ref object state)
    {
    }

    /// <summary>
    /// The module's compiler flags as the Makefile's ccflags-y gives them.
    /// </summary>
    public ToolFlagsResult GetFlagsSnapshot()
    {
        // The null-conditional leaves CFLAGS null when GetCompilerFlags returns null.
        return new ToolFlagsResult { ToolFlags = new BSPEngine.ToolFlags { CFLAGS = GetCompilerFlags()?.m_Value } };
    }

    /// <summary>
    /// A kernel module is built by the kernel's own build system, which a project template
    /// cannot carry.
    /// </summary>
    public BuildSettingsTemplate CreateBuildSettingsTemplate(FileFilterSet filters, ProjectSettingsContext context)
    {
        throw new NotSupportedException("Linux kernel module projects cannot be saved as project templates");
    }

    private readonly PendingBuildChanges m_ExtraBuild;
    private readonly ProjectContext4 m_Adv;
    private LinuxKernelModuleBuilder m_LKM;
    private LinuxKernelModuleBuildSubsystemSettings m_Settings;
    private readonly bool m_IsSupported;
}
