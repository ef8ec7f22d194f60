/*
 * Backs IDF-based embedded projects. It resolves the MCU from the built-in BSPs and turns the
 * sdkconfig file into MCU properties such as the partition table, app offset and bootloader paths.
 * It builds flasher variables from the flasher arguments written to the build directory, and
 * locates SDK checkouts through an IDFCheckouts.xml database in the toolchain directory, which is
 * cached per toolchain and file timestamp. It also checks which device variants an IDF tree
 * supports by looking for device subdirectories. CreateBuildInfo and EspIdfHelpers share the
 * checkout lookup, so the SDK path comes out in either a leading-slash form or a converted local
 * form.
 */
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Property_pages.Embedded;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.TestEngine;
using VisualGDB.WPF.Embedded;
using VisualGDBProjectHelpers;

internal class EspIdfProjectSubsystem : EmbeddedSubsystemBase, IAdvancedDebugHost, IBspBuildContext, IRemoteSession, IResourceHolder, IDisposable
{
    public readonly ESPIDFProjectSubsystemSettings ProjectSettings;
    /// <summary>
    /// True when the build settings are CMake settings; only then is the test settings page
    /// offered.
    /// </summary>
    public readonly bool IsCMakeProject;
    public const string ProjectCMakeFile = "tools\\cmake\\project.cmake";

    public EspIdfProjectSubsystem(ProjectInfo2 project, DeploymentStage stage) : base(project)
    {
        // Construction fails outright unless the project settings are ESP-IDF subsystem settings,
        // so ProjectSettings is never null afterwards.
        ProjectSettings = project.ProjectConfiguration.Project as ESPIDFProjectSubsystemSettings ?? throw new Exception("Invalid settings object for ESP-IDF project subsystem");
        IsCMakeProject = project.ProjectConfiguration.Build is CMakeBuildSubsystemSettings;
    }
    public override IBuildContext2 Query(ProjectContext4 context, object contextPropertyObject)
    {
        return new EspIdfProjectInstance(this, GetConfiguredMcu(context, contextPropertyObject), context);
    }

    public override void Apply(IDataSink pages)
    {
        base.Apply(pages);
        // The test settings page needs both the Admin feature flag and a CMake project.
        if(FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false) && IsCMakeProject)
            pages.Add(new ESPIDFTestSettingsPage.Stub());
    }

    public override TestFrameworkInfo CreateTestHost(ProjectContext4 context, object contextPropertyObject, TestFrameworkDefinition framework)
    {
        // The null chain counts as false here, so a missing build info or CMake info also means no
        // test host.
        if (context.BuildInfo?.CMakeInfo?.HasUnitTests != true)
            return null;

        var testDescription = KnownFiles.EspIdfTestFramework.Value;
        Dictionary<string, string> properties = new Dictionary<string, string>();
        // Falls back to a default ESPIDFTestSettings when the project carries none, so a timeout
        // is always set.
        var settings = (context.ProjectConfiguration.Project as ESPIDFProjectSubsystemSettings)?.TestSettings ?? new ESPIDFTestSettings();
        properties["com.dravidor.testsettings.timeout"] = settings.DefaultTestTimeout.ToString();

        return new TestFrameworkInfo { Definition = testDescription, Platform = TestFrameworkInfo.CreateTestPlatform(testDescription, ToolchainType.Embedded), Variables = properties };
    }

    /// <summary>
    /// Parses the esptool command line from the flasher arguments and pairs it with a "flash"
    /// command. That command is cloned from the CMake make template, runs in dir, reuses the build
    /// command's environment and goes through the context's command transformer. Throws when no
    /// CMake build subsystem is found.
    /// </summary>
    static internal SysVarEntry[] BuildFlasherVariables(EspIdfCMakeSubsystem.ESPIDFFlasherArgs parsed, ProjectContext4 ctx, string dir)
    {
        var command = EsptoolCommand.Parse(parsed.GetCommandLine(dir), "");

        var buildSubsystem = ctx?.GetBuildSubsystemAs<CMakeBuildSubsystem>(false) ?? throw new Exception("Failed to locate CMake build subsystem");

        var cmake = buildSubsystem;
        // Cloned so that appending "flash" does not alter the shared template in the settings.
        var flashCommand = cmake.Settings.MakeCommandTemplate.Clone();
        flashCommand.AppendArguments("flash");
        flashCommand.WorkingDirectory = dir;

        var buildCommand = cmake.CreateCommand(ctx, cmake.CreateInvocation(ctx, OptionFlags.Build), true);
        // Borrowing the build command's environment lets the flash target run with the same tool
        // paths and variables as the build.
        flashCommand.Environment = buildCommand.Environment;
        flashCommand = ctx.CommandTransformer.ConfigureCommandLineAction(flashCommand, true);

        return command.BuildSysVars(ctx ?? throw new Exception("Project context not set for ESP-IDF project"), flashCommand, true);
    }

    public void PopulateEmbeddedVariables(ProjectContext4 context, string sourceDir)
    {
        // Runs only while AdditionalEmbeddedVariables is still null, so later calls on the same
        // build info do nothing.
        if (context.BuildInfo is IDELevelProjectInfoForDebugging ctx && ctx.AdditionalEmbeddedVariables == null)
        {
            // Symlinks are resolved before the flasher arguments are loaded from the directory.
            sourceDir = PathUtils.ApplySymlink(sourceDir);

            var parsed = EspIdfCMakeSubsystem.LoadFlasherArgs(sourceDir);
            ctx.AdditionalEmbeddedVariables = BuildFlasherVariables(parsed, context, sourceDir);
        }
    }

    public override string GetMcuDefinitionFile(ProjectContext4 context)
    {
        if (context.DebugSubsystem is EspIdfDebugSettings debugSettings)
        {
            var mcu = GetMCUDefinition(debugSettings.Context);
            if (mcu != null && mcu.MCUDefinitionFile != null)
            {
                // A relative definition file is joined to the debug settings' project directory; a
                // rooted one is returned as is.
                var defFile = mcu.MCUDefinitionFile;
                // A relative MCU definition path is taken relative to the BSP directory.
                if (defFile != null && !Path.IsPathRooted(defFile))
                    defFile = Path.Combine(debugSettings.ProjectDir.Directory, defFile);

                return defFile;
            }
        }
        return base.GetMcuDefinitionFile(context);
    }

    /// <summary>
    /// These three fields cache the checkout database and are reloaded when the toolchain location
    /// or the file's write time changes.
    /// </summary>
    string LoadedIDFsDatabaseToolchain;
    IDFCheckoutDatabase CachedIDFCheckouts;
    DateTime CachedIDFCheckoutsFileDate;
    string TryResolveIDFCheckoutPath(ProjectContext4 context, IDFCheckoutDatabase.IDFCheckout checkout)
    {
        try
        {
            // The throw is caught below, so a missing toolchain also ends in a logged error and a
            // null result.
            var toolchainLoc = context.Toolchain2?.Location ?? throw new Exception("Missing or undefined ESP32 toolchain");
            var checkoutsFile = Path.Combine(toolchainLoc, "IDFCheckouts.xml");
            if (!File.Exists(checkoutsFile))
                return null;

            // Reloads when the toolchain changed, the XML file was rewritten, or nothing is cached
            // yet.
            if (LoadedIDFsDatabaseToolchain != toolchainLoc || CachedIDFCheckoutsFileDate != File.GetLastWriteTime(checkoutsFile) || CachedIDFCheckouts == null)
            {
                CachedIDFCheckouts = BSPEngine.XmlTools.LoadObject<IDFCheckoutDatabase>(checkoutsFile, new Type[0]);
                LoadedIDFsDatabaseToolchain = toolchainLoc;
                CachedIDFCheckoutsFileDate = File.GetLastWriteTime(checkoutsFile);
            }

            return CachedIDFCheckouts.TryLocateBestMatch(checkout)?.Subdirectory;
        }
        catch (Exception ex)
        {
            Logger.Logger4.ReportException(ex, "failed to lookup ESP-IDF");
            return null;
        }
    }

    /// <summary>
    /// Lists MCU IDs from the toolchain's built-in BSPs, without duplicates or IDs ending in
    /// "NOFLASH". When idfPath is set, only IDs that ResolveDeviceVariant accepts are kept. With
    /// one or no IDs left, there is no choice to offer, so both outputs become null. Otherwise
    /// mcuName is kept if it is listed and replaced by the first ID if not; for example,
    /// {"ESP32","ESP32S2"} with mcuName "ESP32C3" yields "ESP32".
    /// </summary>
    static public void GetAvailableDeviceIds(ManagedToolchain tc, string idfPath, out string[] mcus, ref string mcuName)
    {
        // idfPath is relative to the toolchain location; without a toolchain it is used as given.
        if (idfPath != null && tc != null)
            idfPath = Path.Combine(tc.Location, idfPath);

        bool CheckIDF(string mcu)
        {
            return ResolveDeviceVariant(mcu, idfPath) != null;
        };

        mcus = tc?.BSPToolchain?.LoadBuiltInBSPs()?.SelectMany(bsp => bsp.MCUs).Select(mcu => mcu.ExpandedMCU?.ID).Where(mcu => !mcu.EndsWith("NOFLASH")).Distinct()?.ToArray() ?? new string[0];

        if(idfPath != null)
            mcus = mcus.ArrayWhere(CheckIDF);
        if (mcus.Length <= 1)
        {
            mcus = null;
            mcuName = null;
        }
        else
        {
            if (mcuName == null || !mcus.Contains(mcuName))
                mcuName = mcus[0];
        }
    }

    /// <summary>
    /// Prefers the subdirectory found in the checkout database and falls back to the checkout's own
    /// Subdirectory. With convertPath, a path starting with "/" is converted from Cygdrive or MinGW
    /// form to Windows form with forward slashes. A relative path is appended to the toolchain
    /// location, so "C:\tc" and "esp-idf" become "C:/tc/esp-idf". Without convertPath, a leading
    /// "/" is ensured ("esp-idf" becomes "/esp-idf"), and a null path stays null.
    /// </summary>
    public string EspIdfHelpers(ProjectContext4 context, IDFCheckoutDatabase.IDFCheckout checkout, bool convertPath)
    {
        var actualPath = TryResolveIDFCheckoutPath(context, checkout) ?? checkout?.Subdirectory;
        if (convertPath)
        {
            var toolchainLoc = context?.Toolchain2?.ComputedToolchain?.Location ?? throw new Exception("ESP32 toolchain location is not defined");
            if (actualPath.StartsWith("/"))
                return SourceDirMapping.ConvertCygdriveOrMinGWPathToWindowsForm(actualPath).Replace('\\', '/');
            else
                return toolchainLoc.Replace('\\', '/') + '/' + actualPath;

        }
        else
        {
            if (actualPath != null && !actualPath.StartsWith("/"))
                actualPath = "/" + actualPath;

            return actualPath;
        }
    }

    /// <summary>
    /// Builds the MCU property set in a fixed order: the sdkconfig path, then the bootloader path,
    /// then additional embedded variables, then sdkconfig entries. Later writes replace earlier
    /// keys, so sdkconfig values win over embedded variables that share a key. Throws when the BSPs
    /// define no MCU.
    /// </summary>
    public override LoadedBSP.ConfiguredMCU GetConfiguredMcu(ProjectContext4 context, object contextPropertyObject)
    {
        var mcu = GetMCUDefinition(context);
        var espIdfSubsystem = context.GetBuildSubsystemAs<ESPIDFProjectSubsystem>(false);
        string sdkConfigPath;
        // The IDF build subsystem gives the sdkconfig path relative to ExecutablePath; otherwise
        // the $(BuildDir) variable is expanded.
        if (espIdfSubsystem != null)
        {
            var environment = espIdfSubsystem.GetEnvironment2(context);
            sdkConfigPath = Path.Combine(context.ExecutablePath, environment.SdkConfigPath);
        }
        else
            sdkConfigPath = context.CommandTransformer.ExpandVariables("$(BuildDir)/sdkconfig");

        Dictionary<string, string> properties = new Dictionary<string, string>();
        properties["com.dravidor.esp32.idf.sdkconfig"] = sdkConfigPath;

        var info = context.BuildInfo;
        // With no target path, targetDir is empty, so the bootloader path becomes
        // "/bootloader/bootloader.bin".
        string targetDir = info?.TargetPath == null ? "" : Path.GetDirectoryName(info.TargetPath);
        properties["com.dravidor.esp32.bootloader_file"] = targetDir + "/bootloader/bootloader.bin";

        foreach (var variable in ((info as IDELevelProjectInfoForDebugging)?.AdditionalEmbeddedVariables).EnsureNotNull())
            properties[variable.Key] = variable.Value;

        if (File.Exists(sdkConfigPath))
        {
            // Lines for which ParseLine yields no key are skipped.
            foreach (var line in File.ReadAllLines(sdkConfigPath).Select(l => KConfigValueCollection.ParseLine(l)).Where(l => l.Key != null))
            {
                // Every entry is also stored under an "ESPIDF:" prefix with surrounding quotes
                // removed, and a null value is stored as "".
                properties["ESPIDF:" + line.Key] = line.Value?.Trim('"') ?? "";
                switch (line.Key)
                {
                    case "PARTITION_TABLE_FILENAME":
                        // For example, a value of "partitions.csv" maps to targetDir +
                        // "/partitions.bin".
                        properties["com.dravidor.esp32.partition_table_file"] = targetDir + "/" + Path.ChangeExtension(line.Value.Trim('"'), ".bin");
                        break;
                    case "APP_OFFSET":
                        // The app offset is stored as written, without the quote trimming used
                        // above.
                        properties["com.dravidor.esp32.app_offset"] = line.Value;
                        break;
                }
            }
        }
        else
        {
            // Without sdkconfig, a warning is written and fixed defaults stand in for the
            // partition table file and app offset.
            context.WriteLine("Missing " + sdkConfigPath + ". Project configuration will be inaccurate.", OutputLineType.Warning);
            properties["com.dravidor.esp32.partition_table_file"] = targetDir + "/partitions_singleapp.bin";
            properties["com.dravidor.esp32.app_offset"] = "0x10000";
        }

        return new LoadedBSP.ConfiguredMCU(mcu ?? throw new Exception("The ESP32 BSP did not define any MCUs"), properties);
    }

    /// <summary>
    /// SdkType defaults to ESPIDF when no checkout is given. SdkPath uses the unconverted
    /// leading-slash form from EspIdfHelpers, and ProjectDir is the executable path mapped to the
    /// debugger's source path form.
    /// </summary>
    public ESPIDFEnvironment CreateBuildInfo(ProjectContext4 context, IDFCheckoutDatabase.IDFCheckout checkout, string sdkConfigPath, string buildDirName, bool verboseBuild, string extraMakeArguments)
    {
        return new ESPIDFEnvironment
        {
            InstallPath = context.Toolchain2?.Location ?? throw new Exception("Missing or undefined ESP32 toolchain"),
            SdkType = checkout?.Type ?? IDFCheckoutDatabase.SDKType.ESPIDF,
            PathEntries = context.Toolchain2?.BSPToolchain?.Toolchain?.AdditionalPathDirectories,
            SdkPath = EspIdfHelpers(context, checkout, false),
            ProjectDir = context.DirectoryMapping.LocalSourcePathToGDBSourcePath(context.ExecutablePath, context.CommandTransformer, false),
            SdkConfigPath = sdkConfigPath,
            BuildDirName = buildDirName,
            VerboseBuild = verboseBuild,
            ExtraMakeArguments = extraMakeArguments
        };
    }

    /// <summary>
    /// Picks the first MCU whose ID equals the DeviceID in the CMake ESP-IDF extension settings; a
    /// missing or empty DeviceID matches the first MCU. An unknown ID also falls back to the first
    /// MCU, so the result is null only when no BSP defines MCUs. Throws when the context has no BSP
    /// toolchain.
    /// </summary>
    static LoadedBSP.LoadedMCU GetMCUDefinition(ProjectContext4 context)
    {
        var toolchain = context.Toolchain2?.BSPToolchain ?? throw new Exception("Could not load the ESP32 MCU definition for a project witn no toolchain");
        var allMCus = toolchain.LoadBuiltInBSPs().SelectMany(bsp => bsp.MCUs.EnsureNotNull()).ToList();
        var deviceID = ((context.ProjectConfiguration.Build as CMakeBuildSubsystemSettings)?.ProjectModeSettings?.EffectiveExtension as CMakeBuildSubsystemSettings.ESPIDFSettings)?.DeviceID;
        var device = allMCus.FirstOrDefault(m => string.IsNullOrEmpty(deviceID) || m.ExpandedMCU?.ID == deviceID);
        if(device == null)
            device = allMCus.FirstOrDefault();

        return device;

    }

    public IAdvancedProjectDebugContext GetDebugContext()
    {
        // Each call returns a new context object.
        return new EspToolDebugContext();
    }

    public IAdvancedProjectDebugService GetDebugService(GdbDebugSession session)
    {
        return new AdvancedDebugService(session);
    }

    public SourcePathMapper CreateToolchain(ManagedToolchain tc, VariableManager variables)
    {
        return null;
    }

    /// <summary>
    /// Throws when no checkout is defined; otherwise it returns the converted local path from the
    /// context's subsystem, passed through ToRealPath.
    /// </summary>
    static public string GetCheckoutProjectPath(ProjectContext4 context, IDFCheckoutDatabase.IDFCheckout checkout)
    {
        return PathUtils.ToRealPath(context.GetBackendAs<EspIdfProjectSubsystem>()?.EspIdfHelpers(context, checkout ?? throw new Exception("ESP-IDF Checkout is not defined for the current project"), true));
    }

    public LoadedBSP.LoadedDebugMethod ResolveMethod(DebugMethodReference reference)
    {
        return null;
    }

    public void Attach(ProjectContext4 context, DebuggerSession session)
    {
    }

    /// <summary>
    /// Looks for "esp32s2*" directories under idfRoot\components. A single match returns its name
    /// lowercased; with several, the first whose ld\&lt;name&gt;.ld file exists wins. Otherwise, or
    /// when components is missing, the result is "esp32s2".
    /// </summary>
    private static string _FindESP32S2RelPathOverride(string idfRoot)
    {
        var relDir = Path.Combine(idfRoot, @"components");
        if (Directory.Exists(relDir))
        {
            var subDirs = Directory.GetDirectories(relDir, "esp32s2*");
            if (subDirs.Length == 1)
                return Path.GetFileNameWithoutExtension(subDirs[0]).ToLower();

            foreach (var subDir in subDirs)
            {
                var dirName = Path.GetFileName(subDir);
                var ldFile = Path.Combine(subDir, "ld\\" + dirName + ".ld");
                if (File.Exists(ldFile))
                    return dirName;
            }
        }
        return "esp32s2";
    }

    /// <summary>
    /// Lowercases the name; only "esp32s2" with a known root is mapped through the components
    /// lookup, and every other name is returned lowercased.
    /// </summary>
    public static string NormalizeDeviceName(string pathInIDF, string idfRoot)
    {
        if (pathInIDF == null)
            return null;

        var prefix = pathInIDF.ToLower();
        switch (prefix)
        {
            case "esp32":
                return "esp32";

            case "esp32s2":
                if (idfRoot == null)
                    return prefix;
                else
                    return _FindESP32S2RelPathOverride(idfRoot);

            default:
                return prefix;
        }
    }

    /// <summary>
    /// Returns the normalized device subdirectory when the IDF tree contains it, and null when
    /// either argument is null or the directory is not found.
    /// </summary>
    static public string ResolveDeviceVariant(string pathInIDF, string idfRoot)
    {
        if (pathInIDF == null || idfRoot == null)
            return null;

        // A root that holds an esp-idf subfolder with components\esp32 is treated as a wrapper,
        // and the search moves into that subfolder.
        if (Directory.Exists(Path.Combine(idfRoot, @"esp-idf\components\esp32")))
            idfRoot = Path.Combine(idfRoot, "esp-idf");

        var deviceSubdir = NormalizeDeviceName(pathInIDF, idfRoot);
        if (deviceSubdir == null)
            return null;

        // A device counts as supported only if its subdirectory exists under at least one
        // configured device-specific directory. With no patterns configured, it is looked for
        // directly under the root.
        foreach (var devDir in (RegularExpressionCollection.Instance.ESPIDF.DeviceSpecificDirectories ?? "").Split(';'))
            if (Directory.Exists(Path.Combine(idfRoot, devDir, deviceSubdir)))
                return deviceSubdir;

        return null;
    }
}
