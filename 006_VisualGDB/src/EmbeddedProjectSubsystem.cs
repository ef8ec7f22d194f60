/*
 * Builds and maintains an embedded project's profile, then uses it to resolve the toolchain, BSP
 * and MCU that builds and debug sessions need. The constructor picks the profile from one of three
 * sources: a quick-debug preset, a CMake BSP reference with fallbacks, or an XML file under the
 * project folder. It then resolves the toolchain once. Later calls such as ConfigureMcu, Query,
 * ExportBuildVariables and LoadMemoryMap read Profile and _Toolchain, and the static
 * CreateConfiguredMcu does the BSP and MCU lookup with its fallback rules. Methods that change
 * Profile persist it through SaveProfile, which writes only when the profile came from a file.
 * Static helpers build profiles from configured MCUs, offer to download missing packages, convert
 * imported directory trees and append Keil flags.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.IO;
using System.Reflection;
using Dravidor;
using GalleRio;
using BSP = BSPEngine.LoadedBSP;
using Parameters = System.Collections.Generic.Dictionary<string, string>;
using System.Windows;
using VisualGDB.Common_GUI.WPF.Property_pages;
using VisualGDB.Common_GUI.WPF.Property_pages.Embedded;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Backend.Subsystems;
using ZalmeZa.Commands;
using BSPEngine;
using VisualGDB.Backend.Subsystems.Project;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.ToolchainWarnings;
using ZalmeZa;
using VisualGDB.Backend.Subsystems.Settings;
using LanlaLix.Logic;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.BuildLogSanitizing;
using VisualGDB.Backend.Subsystems.FirmwareAnalysis;
using VisualGDB.Backend.Subsystems.Build.CMake;
using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;
using VisualGDBProjectHelpers;
using static VisualGDB.Backend.DownloadablePackageCatalog;
using VisualGDB.Backend.Subsystems.CMake;
using VisualGDB.Backend.Subsystems.Build.Ninja;
using VisualGDB.Backend.Subsystems.BuildMakeFile;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.ProjectSettingsImportExport;
using VisualGDB.Common_GUI.WindowsForms;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using VisualGDB.Backend.Subsystems.ToolchainDependencyTracking;
using VisualGDB.TestEngine;

/// <summary>
/// Several interface members here are empty or return null or false. The working state is Profile,
/// ProfileFilePath and _Toolchain, which only the constructor assigns.
/// </summary>
class EmbeddedProjectSubsystem : IBspBuildContext, IRemoteSession, IResourceHolder, IPostInitializable, System.IDisposable
{
    public readonly EmbeddedProjectSubsystemSettings ProjectSettings;
    /// <summary>
    /// Set only when the profile is loaded from EmbeddedProfileFile. SaveProfile treats null as an
    /// in-memory profile and skips writing.
    /// </summary>
    public readonly string ProfileFilePath;
    /// <summary>
    /// The reference is readonly, but its fields are changed in place by UpdateBspReference,
    /// ChangeToolchain and TrySetMcuDefinitionFile.
    /// </summary>
    public readonly EmbeddedProfile Profile;
	/// <summary>
	/// Can be null when the toolchain lookup fails while the redirection rules equal their default.
	/// </summary>
	readonly ManagedToolchain _Toolchain;
    public const string DeviceSpecificFilesFolder = "Device-specific files";

	/// <summary>
	/// Holds the project folder, which is the base for the profile path, the memory map override
	/// path and the profileDir passed to CreateConfiguredMcu.
	/// </summary>
	string _SolutionDirPath;

    public ExportOptions Capabilities => ExportOptions.IncludeHeaders | ExportOptions.IncludeSources;

    public const string MbedBspId = "com.dravidor.arm.mbed";

	/// <summary>
	/// Compared with default(DeploymentStage) throughout: the default value selects silent
	/// fallbacks, and any other value turns missing toolchains, BSPs or MCUs into exceptions.
	/// </summary>
	readonly DeploymentStage _TCRedirectionRulesProxy;
    /// <summary>
    /// True whenever neither a quick-debug profile nor a profile file was given, even if the
    /// CMake-derived profile loaded without error.
    /// </summary>
    public readonly bool CreatedFromFallback;

    public NonInstrumentableFunctionCollection NonInstrumentableFunctions => default(NonInstrumentableFunctionCollection);

	/// <summary>
	/// Returns the profile's MCU definition path in one of three forms. A leading "$$" may mark a
	/// toolchain-root token, which is replaced by the toolchain location. A relative path joins the
	/// debug toolchain's directory only under EspIdfDebugSettings. "$(" macros are left unchanged
	/// for later expansion. For example, with toolchain location C:\tc,
	/// "$$SYS:TOOLCHAIN_ROOT$$\x.xml" becomes "C:\tc\x.xml".
	/// </summary>
	public string GetMcuDefinitionFile(ProjectContext4 env)
	{
		string mcuDefinitionFile = Profile?.MCUDefinitionFile;
		// Only this one token is replaced; any other "$$" value passes through unchanged.
		if (mcuDefinitionFile?.StartsWith("$$") == true)
			mcuDefinitionFile = mcuDefinitionFile.Replace("$$SYS:TOOLCHAIN_ROOT$$", env.Toolchain2.Location);
		if (mcuDefinitionFile != null && !Path.IsPathRooted(mcuDefinitionFile) && !mcuDefinitionFile.StartsWith("$("))
		{
			// Under other debug settings, a relative path is returned unchanged.
			if (env.DebugSubsystem is EspIdfDebugSettings new_compiler)
				mcuDefinitionFile = Path.Combine(new_compiler.Toolchain.Directory, mcuDefinitionFile);
		}
		return mcuDefinitionFile;
	}

    public ManagedToolchain ToolchainInstance => _Toolchain;

    public ManagedToolchain GetToolchain(ProjectContext4 context) => ToolchainInstance;

    public bool IsBusy => false;
    public bool IsDisposed => false;

    public const string FixToolchainMcuId = "com.dravidor.mcu.tmp.fix-toolchain";
    /// <summary>
    /// Runs the loader, and if it returns null while the BSP manager reports changed toolchain
    /// files, reinitializes the statics and retries exactly once. A second null is returned as is.
    /// </summary>
    static _Ty GetLoadedBSPWorkaround<_Ty>(Func<_Ty> loader) where _Ty : class
    {
        _Ty bsp = loader();
        if (bsp == null && HostHelpers.BspManager.ToolchainFilesChanged)
        {
            HostHelpers.InitializeStatics();
            bsp = loader();
        }
        return bsp;
    }

    /// <summary>
    /// Profile source precedence: quick-debug profile first, then the CMake extension's BSP
    /// reference, then the fallback profile; an explicit EmbeddedProfileFile is used only when
    /// neither of the first two branches applies.
    /// </summary>
    public EmbeddedProjectSubsystem(ProjectInfo2 env, EmbeddedProjectSubsystemSettings settings, DeploymentStage tcRedirectionRules)
    {
        ProjectSettings = settings;
        _SolutionDirPath = env.ProjectFolder;
        _TCRedirectionRulesProxy = tcRedirectionRules;

        if (settings.QuickDebugProfile != null)
            Profile = settings.QuickDebugProfile;
        else if (settings.EmbeddedProfileFile == null)
        {
            // Only an EmbeddedCMakeExtension with a valid BSP reference lets the profile be built
            // from start-up target, BSP and test framework references.
            EmbeddedCMakeExtension ext = env.BuildInfo?.CMakeInfo?.Extension as EmbeddedCMakeExtension;
            if (ext != null && ext.BSPReference.IsValid)
            {
                try
                {
                    Profile = BspCMakeImporter.BuildBspProfile(ext.StartupTargetReference, ext.BSPReference, ext.TestFWReference);
                }
                catch (Exception ex)
                {
                    Logger.Default.LogException(ex, "failed to load project profile");
                }
            }

            // Reached both when no valid extension exists and when BuildBspProfile threw, so a
            // failure there still leads to the on-disk profile.
            if (Profile == null)
            {
                try
                {
                    // ProjectName may begin with "$(ProjectDir)", which becomes "." so the path is
                    // relative to the project folder; for example "$(ProjectDir)\src" becomes
                    // ".\src".
                    Profile = BspCMakeImporter.LoadBspProfile(_SolutionDirPath, ProjectName?.Replace("$(ProjectDir)", "."));
                }
                catch (Exception ex)
                {
                    Logger.Default.LogException(ex, "failed to load fallback profile");
                    // A last-resort profile that keeps construction going: the fallback BSP id,
                    // the current folder as the BSP subdirectory and an in-place MCU with ID
                    // "UNKNOWN".
                    Profile = new EmbeddedProfile() { BspID = BspCMakeImporter.FallbackBspId, BSPSubdirectory = ".", InPlaceMCU = new MCU() { ID = "UNKNOWN" } };
                }
            }

            CreatedFromFallback = true;
            // The toolchain comes from the CMake build settings; if the build settings are of
            // another type, an empty ToolchainKey is used.
            var toolchain = env.ProjectConfiguration.Build as CMakeBuildSubsystemSettings;
            ToolchainKey key = toolchain?.ToolchainID ?? new ToolchainKey();
            Profile.ToolchainID = key.ID;
            Profile.ToolchainVersion = key.Version;
        }
        else
        {
            // Path.Combine returns the second argument unchanged when it is rooted, so absolute
            // profile paths also work.
            ProfileFilePath = Path.Combine(_SolutionDirPath, settings.EmbeddedProfileFile);
            Profile = XmlTools.LoadObject<EmbeddedProfile>(ProfileFilePath);
        }

        // Looks up the toolchain by ID and version for the embedded type, with one retry through
        // GetLoadedBSPWorkaround if toolchain files changed on disk.
        _Toolchain = GetLoadedBSPWorkaround(() => HostHelpers.BspManager.ToolchainProviders.Find(null, new ToolchainKey(Profile.ToolchainID, Profile.ToolchainVersion), ToolchainType.Embedded, _TCRedirectionRulesProxy));
        // With default redirection rules, a missing toolchain leaves _Toolchain null.
        // CreateConfiguredMcu then gets a null toolchain and returns the fallback MCU unless the
        // profile is in-place.
        if (_Toolchain == null && _TCRedirectionRulesProxy != default(DeploymentStage))
            throw new Exception("Unknown toolchain: " + Profile.ToolchainID + ". Check the toolchain reference in " + ProfileFilePath + ".");
    }

    /// <summary>
    /// An instance that is not a ConfigurationModel becomes null, so no quick toolchain override
    /// applies.
    /// </summary>
    public BSPEngine.LoadedBSP.ConfiguredMCU GetConfiguredMcu(ProjectContext4 context, object instance) => ConfigureMcu(Profile.McuID, Profile.MCUProperties, instance as ConfigurationModel);

    /// <summary>
    /// Any exception in the lookup, including a NullReferenceException from a null _Toolchain, is
    /// swallowed and yields null.
    /// </summary>
    public string GetBspDirectory()
    {
        try
        {
            var bsp = HostHelpers.BspManager.FindBsp(_Toolchain.BSPToolchain, Profile.BspID, Profile.BspVersion);
            return bsp?.Directory;
        }
        catch
        {
            return null;
        }
    }

	/// <summary>
	/// Resolution order: in-place profiles, then a null toolchain, then BSP loading, then MCU
	/// lookup, then property values. Null mcuIDOverride or propertiesOverride fall back to the
	/// profile's own McuID and MCUProperties.
	/// </summary>
	public static BSPEngine.LoadedBSP.ConfiguredMCU CreateConfiguredMcu(BSPEngine.LoadedToolchain dan, string mcuIDOverride, EmbeddedProfile profile, string profileDir, VisualGDBProjectHelpers.PropertyDictionary propertiesOverride, DeploymentStage tcrRedirectionRules)
	{
        if (mcuIDOverride == null)
            mcuIDOverride = profile.McuID;
        if (propertiesOverride == null)
            propertiesOverride = profile.MCUProperties;

        // Any profile with an in-place MCU ID takes this path, even if its BspID names another
        // BSP.
        if (profile.BspID == "com.visualgdb.bsp.in-place" || profile.InPlaceMCU?.ID != null)
        {
            string quickDebugFolder = null;
            // Folder precedence: BSPSubdirectory under profileDir, then the data directory's
            // QuickDebugPresets when there is no profileDir, otherwise profileDir itself.
            if (!String.IsNullOrEmpty(profile.BSPSubdirectory))
                quickDebugFolder = Path.Combine(profileDir, profile.BSPSubdirectory);
            else if (profileDir == null)
                quickDebugFolder = Path.Combine(HostHelpers.UnnormalizedDataDirectory, "QuickDebugPresets");
            else
                quickDebugFolder = profileDir;

            var imcu = profile.InPlaceMCU;
            // Without a stored in-place MCU, a bare MCU carrying only the profile's McuID is
            // passed on.
            if (imcu == null)
                imcu = new MCU { ID = profile.McuID };

            return VDMClientEmbeddedSupport.CreateConfiguredMCU(imcu, dan, propertiesOverride, quickDebugFolder, profile.MCUMakFile, profile.BspID);
        }

		if (dan == null)
			return CreateFallbackMCU(propertiesOverride, profileDir);

        BSPEngine.LoadedBSP bsp = null;
        try
        {
            // A RelativeBSPPath is honoured only when the Admin feature is enabled; otherwise the
            // BSP is found by ID and version.
            if (profile.RelativeBSPPath != null && FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
                bsp = HostHelpers.BspManager.LoadBspFromPath(dan, Path.Combine(profileDir, profile.RelativeBSPPath));
            else
                bsp = GetLoadedBSPWorkaround(() => HostHelpers.BspManager.FindBsp(dan, profile.BspID, profile.BspVersion));
        }
        catch (System.Exception ex)
        {
            // Load errors are logged and handled the same way as a BSP that was not found.
            Logger.Verbose.LogException(ex, "failed to load BSP");
        }

        if (bsp == null)
		{
            // With default redirection rules, a missing BSP or MCU gives the placeholder MCU
            // instead of an exception.
            if (tcrRedirectionRules == default(DeploymentStage))
                return CreateFallbackMCU(propertiesOverride, profileDir);

			throw new UnknownBspException(profile.BspID, profile.RelativeBSPPath);
		}

        var loadedMCU = bsp.FindMCUByID(mcuIDOverride);
        if (loadedMCU == null)
        {
            if (tcrRedirectionRules == default(DeploymentStage))
                return CreateFallbackMCU(propertiesOverride, profileDir);

            throw new System.Exception("Unknown MCU: " + profile.McuID);
        }

        // A null override takes the MCU's default property values, or an empty dictionary if the
        // MCU has no configurable properties.
        Dictionary<string, string> dictionary;
        if (propertiesOverride == null)
            dictionary = loadedMCU.ExpandedMCU.ConfigurableProperties?.GetDefaultPropertyValues() ?? new Dictionary<string, string>();
        else
            dictionary = PropertyDictionary.ReadPropertyDictionary(propertiesOverride);

        return new BSPEngine.LoadedBSP.ConfiguredMCU(loadedMCU, dictionary);
	}

    /// <summary>
    /// Carries the missing BSP ID in BspId; the message is "Unknown BSP: " followed by that ID.
    /// </summary>
    public class UnknownBspException : Exception
    {
        public readonly string BspId;
        public UnknownBspException(string id, string dir)
            : base("Unknown BSP: " + id)
        {
            BspId = id;
        }
    }

    /// <summary>
    /// When the instance carries a quick toolchain override, that toolchain's default properties
    /// are merged under the given overrides. For example, defaults {A=1, B=2} with override {B=5}
    /// give {A=1, B=5}.
    /// </summary>
    public BSPEngine.LoadedBSP.ConfiguredMCU ConfigureMcu(string mcuIDOverride, VisualGDBProjectHelpers.PropertyDictionary propertiesOverride, ConfigurationModel instance)
    {
        ManagedToolchain tc = ToolchainInstance;
        
        var tip = instance;
        if(tip?.QuickToolchainOverride != null)
        {
            tc = tip.QuickToolchainOverride;
         
            if (tc?.BSPToolchain?.Toolchain?.ConfigurableProperties != null)
            {
                var props = tc.BSPToolchain.Toolchain.ConfigurableProperties.GetDefaultPropertyValues();
                
                // Entries from the override are written after the defaults, so they win on
                // matching keys.
                if (propertiesOverride?.Entries != null)
                    foreach (var entry in propertiesOverride.Entries)
                        props[entry.Key] = entry.Value;
                
                propertiesOverride = VisualGDBProjectHelpers.PropertyDictionary.MakePropertyDictionary(props);
            }
        }

        // If tc is null, a null BSP toolchain is passed, which leads to the fallback MCU for
        // profiles that are not in-place.
        return CreateConfiguredMcu(tc?.BSPToolchain, mcuIDOverride, Profile, _SolutionDirPath, propertiesOverride, _TCRedirectionRulesProxy);
    }

	/// <summary>
	/// Stores the BSP's package version in the profile. When references_only is set, it also closes
	/// the set of referenced frameworks over their dependencies and fills in missing framework
	/// property defaults. It then saves the profile and writes BSP_VERSION into the first VC
	/// configuration.
	/// </summary>
	public void UpdateBspReference(BoardSupportPackage bsp, IProjectConfiguration ad, bool references_only = false)
	{
        string version = bsp.PackageVersion;
        Profile.BspVersion = version;

        // CMake profiles hand the version update to the importer and return here, so the save and
        // the configuration update below are skipped.
        if (Profile is CMakeEmbeddedProfile elem)
        {
            BspCMakeImporter.UpdateBspVersion(elem);
            return;
        }

		if (references_only)
		{
            var currentFrameworks = Profile.ReferencedFrameworks.EnsureNotNull().ToHashSet();
                        
            //Recursively add all dependencies
            for (; ; )
            {
                // Repeats until one full pass adds nothing. For example, if A requires B and B
                // requires C, the first pass adds B, the second adds C and the third ends the
                // loop.
                bool hadChanges = false;
                // A framework counts as referenced when its ID or its ClassID is in the set and it
                // is compatible with the profile's MCU. ToArray snapshots the matches before the
                // set grows.
                foreach (var fw in bsp.Frameworks.EnsureNotNull().Where(fw => fw.IsCompatibleWithMCU(Profile.McuID) && (currentFrameworks.Contains(fw.ID ?? "") || currentFrameworks.Contains(fw.ClassID ?? ""))).ToArray())
                    foreach (var additionalFW in fw.RequiredFrameworks.EnsureNotNull())
                        if (currentFrameworks.Add(additionalFW))
                        {
                            Logger.Verbose.LogMessage("Recursively referenced " + additionalFW + " during project update");
                            hadChanges = true;
                        }

                if (!hadChanges)
                    break;
            }
            
            var props = PropertyDictionary.ReadPropertyDictionary(Profile.FrameworkProperties);
            foreach (var fw in bsp.Frameworks.EnsureNotNull().Where(fw => fw.IsCompatibleWithMCU(Profile.McuID) && (currentFrameworks.Contains(fw.ID ?? "") || currentFrameworks.Contains(fw.ClassID ?? ""))))
            {
                if (fw.ConfigurableProperties != null)
                {
                    foreach (var kv in fw.ConfigurableProperties.GetDefaultPropertyValues())
                    {
                        // Only missing keys get defaults; values the user already set are kept.
                        if (!props.ContainsKey(kv.Key))
                        {
                            props[kv.Key] = kv.Value;
                            Logger.Verbose.LogMessage("Setting " + kv.Key + " = " + kv.Value + " during project upgrade");
                        }
                    }
                }
            }

            Profile.FrameworkProperties = PropertyDictionary.MakePropertyDictionary(props);
            // The array is replaced only when the count differs, which happens only if the loop
            // added dependencies.
            if(currentFrameworks.Count != (Profile.ReferencedFrameworks?.Length ?? 0))
                Profile.ReferencedFrameworks = currentFrameworks.ToArray();

        }
        
        // Runs in both modes; it writes nothing for in-memory profiles.
        SaveProfile();

        try
        {
            // First throws if no configuration exposes IVCConfiguration. The exception is logged,
            // and ad.Close is skipped in that case.
            var codeModel = ad.ConfigurationList.Select(c => c.Settings).OfType<IVCConfiguration>().First();
            codeModel.SetCustomPropertyValue("EmbeddedGeneral", "BSP_VERSION", version);
            ad.Close();
        }
        catch (Exception ex)
        {
            Logger.Default.LogException(ex, "failed to update BSP reference version");
        }
	}

    /// <summary>
    /// Builds a placeholder MCU with FixToolchainMcuId on a synthetic toolchain rooted at dir, with
    /// binaries under "bin".
    /// </summary>
    static BSPEngine.LoadedBSP.ConfiguredMCU CreateFallbackMCU(VisualGDBProjectHelpers.PropertyDictionary propertiesOverride, string dir)
    {
        return VDMClientEmbeddedSupport.CreateConfiguredMCU(new MCU { ID = FixToolchainMcuId }, new BSPEngine.LoadedToolchain(new BSPEngine.ToolchainSource.Other(dir), new BSPEngine.Toolchain() 
        { 
            BinaryDirectory = "bin", 
        }), propertiesOverride, dir, null, null);
    }

	/// <summary>
	/// Prefixes a relative MainSourceDirectory with "$(ProjectDir)\". For example, "src" becomes
	/// "$(ProjectDir)\src", while values that start with "$" or are rooted are returned unchanged
	/// and null stays null.
	/// </summary>
	public string ProjectName
	{
		get
		{
			string dir = ProjectSettings.MainSourceDirectory;
			if (dir != null && !dir.StartsWith("$") && !Path.IsPathRooted(dir))
				dir = "$(ProjectDir)\\" + dir;
			return dir;
		}
	}

	public string ProjectPath => null;

	public void Dispose()
	{
        //No cleanup is necessary
	}

	public RemoteHostSettings HostSettings => null;

	public RemoteHostSettings ActiveHostSettings => null;

	/// <summary>
	/// Without the Reader feature, the user sees an error and the operation is cancelled through
	/// OperationCanceledException.
	/// </summary>
	public ComponentBase Resolve(ProjectContext4 context)
	{
        if (!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Reader, false))
        {
            MessageDialogs.ShowError("Your edition of VisualGDB does not support embedded projects.");
            throw new OperationCanceledException();
        }

		return new NoOpResource();
	}

    public void Deploy(RemoteHostSettings remoteHostSettings, VariableManager variables, SourceDirMapping paths, VisualGDBPropertySheet[] ccfs)
	{
	}

    public void Sync(TestFrameworkInfo sum, SourceDirMapping paths)
	{
	}

	public void Connect(VariableManager variables, bool b_trailing, out bool b_enable_parallel_build)
	{
		// Nothing to do
		b_enable_parallel_build = false;		
	}

	/// <summary>
	/// Always registers path mapping plus the project, configuration-file and framework pages. The
	/// Keil page needs an ARM toolchain and the Admin feature; the memory-list and test-framework
	/// pages need Admin alone.
	/// </summary>
	public void Apply(IDataSink properties)
	{
		SubsystemRegistrar.RegisterPathMapping(properties);
		properties.Add(new EmbeddedProjectPropertyPage.Stub());
		properties.Add(new EmbeddedConfigurationFilesPage.Stub());
		properties.Add(new EmbeddedFrameworksPropertyPage.Stub());
		if(BspPriorityComparer.IsArmToolchain(properties.Context.Toolchain2) && FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
			properties.Add(new KeilComponentsPropertyPage.Stub());
		if(FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
			properties.Add(new ExternalMemoryListPage.Stub());
		if(FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
			properties.Add(new TestFrameworkPropertyPage.Stub());
	}

	/// <summary>
	/// Makes the definition path relative to the BSP directory with a case-insensitive prefix test.
	/// For example, bspdir "C:\bsp" and mcudef "C:\BSP\devices\x.xml" give "devices\x.xml". Paths
	/// outside the BSP are returned unchanged.
	/// </summary>
	public static string GetRelativeMcuDefinitionFile(BSP.LoadedMCU mcu)
	{
		if (mcu == null)
			return null;
		string mcudef = mcu.MCUDefinitionFile;
		string bspdir = mcu.BSP.Directory;
		if ((mcudef != null) && mcudef.StartsWith(bspdir, StringComparison.InvariantCultureIgnoreCase))
			mcudef = mcudef.Substring(bspdir.Length + 1).TrimStart('\\');
		return mcudef;
	}

	/// <summary>
	/// Snapshots a configured MCU, its frameworks and the test framework choice into a new profile.
	/// MCU and framework properties are stored as property dictionaries, and a null descriptor
	/// leaves the test framework ID null.
	/// </summary>
	public static EmbeddedProfile CreateProfile(BSP.ConfiguredMCU result, string[] fwIDs, Parameters fwProperties, ToolchainDescriptor tfp)
	{
		EmbeddedProfile profile = new EmbeddedProfile()
		{
			BspID = result.BSP.BSP.PackageID,
			BspVersion = result.BSP.BSP.PackageVersion,
			McuID = result.ExpandedMCU.ID,
			ToolchainID = result.BSP.Toolchain.Toolchain.ToolchainID,
			ToolchainVersion = result.BSP.Toolchain.Toolchain.Version,
			MCUDefinitionFile = GetRelativeMcuDefinitionFile(result.MCU),
			MCUProperties = PropertyDictionary.MakePropertyDictionary(result.Configuration),
			BSPSourceFolderName = result.BSP.BSP.BSPSourceFolderName,
			MCUMakFile = result.GeneratedMakFileName,
			ReferencedFrameworks = fwIDs,
			FrameworkProperties = PropertyDictionary.MakePropertyDictionary(fwProperties),
			TestFrameworkID = tfp?.Name,
			TestFrameworkProperties = PropertyDictionary.MakePropertyDictionary(tfp?.Properties),
		};

		ApplyArmClangProcessor(result, profile);

		// Profiles whose BSP names no source folder use DeviceSpecificFilesFolder.
		if (string.IsNullOrEmpty(profile.BSPSourceFolderName))
			profile.BSPSourceFolderName = DeviceSpecificFilesFolder;

		// Only the in-place BSP stores the whole expanded MCU, which CreateConfiguredMcu later
		// rebuilds from the profile alone.
		if(result.BSP.BSP.PackageID == "com.visualgdb.bsp.in-place")
			profile.InPlaceMCU = result.ExpandedMCU;

		return profile;
	}

	/// <summary>
	/// Finds the Keil CPU type's definition, takes the first space-separated clang flag that starts
	/// with "-mcpu=" and passes it to GetRemainder with '='. Without a Keil CPU type, the profile
	/// is left unchanged.
	/// </summary>
	public static void ApplyArmClangProcessor(BSP.ConfiguredMCU result, EmbeddedProfile profile)
	{
		string cpuType = result.ExpandedMCU?.KeilExtension?.CPUType;
		if (cpuType != null)
			profile.ARMClangProcessor = SizeFormatter.GetRemainder(KnownFiles.KeilCpuTypes.Value?.FirstOrDefault(t => t.ID == cpuType)?.ClangFlags?.Split(' ')?.FirstOrDefault(f => f.StartsWith("-mcpu=")), '=', null);
	}

	public static bool IsEmbeddedSettings(ProjectSubsystemSettingsBase settings)
	{
		if (settings is ExternalEmbeddedProjectSubsystemSettings)
			return true;
		
		if (settings is EmbeddedProjectSubsystemSettings)
			return true;
		
		return false;
	}

	/// <summary>
	/// Rejects extra target preparation. A non-default Cache only parses compiler specs, using
	/// "c++" for CPlusPlus and "c" otherwise; the full probe runs otherwise. The using block
	/// disposes the probe on both paths.
	/// </summary>
	internal static ToolchainProbe.ProbeResult RunEmbeddedToolchainTest(ToolchainContext parameters, string[] sourcesToProcess, BSP.ConfiguredMCU selectedMCU)
	{
        if (parameters.Options != null)
            throw new Exception("Internal error: embedded toolchain tester does not support additional target preparation.");

		using (ToolchainProbe executor = new ToolchainProbe(parameters.ManagedToolchain, parameters.ToolFlags, sourcesToProcess, parameters.ProjectPath, parameters.Location, selectedMCU, parameters.IsDirty))
		{
			if (parameters.Cache != default(UpdateChannel))
                return new ToolchainProbe.ProbeResult() { Specs = executor.ParseSpecs(parameters.Cache == UpdateChannel.CPlusPlus ? "c++" : "c") };
			else
                return ProbeBase.RunProbe<ToolchainProbe.ProbeResult>(executor.ProbeToolchain, ToolchainProbe.ProbeSourceLines);
		}
	}

    public void Build(ProjectContext4 context, ProjectContext3.IToolchainRegistrar transaction, ManagedToolchain tc)
    {
        // A null toolchain registers a target with a null BSP toolchain and settings for the
        // default key.
        transaction.Register(new BuildTarget(ToolchainType.Embedded, tc?.BSPToolchain), DefaultSettings.FromKey(tc?.Key ?? default(ToolchainKey)));
    }

	public IEnumerable<ISettingsResolver> GetFiles(ProjectContext4 context) => null;

    /// <summary>
    /// Gathers the toolchain, BSP, debug method and referenced framework IDs from the template and
    /// checks them under the name "this template".
    /// </summary>
    public static bool CheckTemplateDependencies(EmbeddedUserProjectTemplate template)
    {
        string tcid = template.Profile?.ToolchainID;
        string bspid = template.Profile.BspID;
        string bspVersion = template.Profile.BspVersion;
        string ddpid = template.DebugMethodPackageID;        
        string ddid = template.DebugSettings?.DebugMethod.ID;
        return EnsureDependenciesInstalled(tcid, bspid, bspVersion, ddpid, ddid, template.ReferencedEFPs, null, "this template");
    }

    /// <summary>
    /// Returns true when anything was installed, so the caller knows to reload toolchains. Refusing
    /// any download prompt throws OperationCanceledException. The toolchain is handled first
    /// because the BSP lookup below needs the loaded toolchain.
    /// </summary>
    public static bool EnsureDependenciesInstalled(string tcid, string bspid, string bspVersion, string ddpid, string ddid, string[] additionalDDids, string[] additonalEFPs, string templateName)
    {
        bool reloadToolchains = false;

        ExplorerViewModel catalogManager = new ExplorerViewModel();
        if (!String.IsNullOrEmpty(tcid) && HostHelpers.BspManager.ToolchainProviders.FindToolchain(tcid) == null)
        {
            var missing = catalogManager.FindPackageById<ToolchainSummary>(tcid);
            if (!MessageDialogs.AskWarning("The {0} toolchain required for this template is missing. Download it?", tcid))
                throw new OperationCanceledException();

            new ToolchainInstallForm(missing).EvaluateInUIThread();
            // Reinitializes the statics so the FindToolchain call below sees the newly installed
            // toolchain.
            HostHelpers.InitializeStatics();
            reloadToolchains = true;
        }

        BSPEngine.LoadedToolchain tc = HostHelpers.BspManager.ToolchainProviders.FindToolchain(tcid);
        if (tcid == null)
            throw new Exception("Missing toolchain: " + tcid);

        List<PackageSummary> missingPackages = new List<PackageSummary>();

        var bsp = HostHelpers.BspManager.FindBsp(tc, bspid, bspVersion);
        if (!String.IsNullOrEmpty(bspid) && bsp == null)
        {
            // BSPs that the catalog cannot find are skipped and never offered for download.
            var bspSummary = catalogManager.FindBSP<DownloadablePackageCatalog.BSPSummary>(bspid, bspVersion);
            if (bspSummary != null)
                missingPackages.Add(bspSummary);
        }

        if (!String.IsNullOrEmpty(ddid) && !HostHelpers.BspManager.HasDebugMethod(ddid))
        {
            // A known package ID is looked up directly. Otherwise, the first package that is not
            // an old version and provides the method ID is used.
            if (!String.IsNullOrEmpty(ddpid))
            {
                var edpSummary = catalogManager.FindPackageById<EDPSummary>(ddpid);
                if (edpSummary != null)
                    missingPackages.Add(edpSummary);
            }
            else
            {
                var edpSummary = catalogManager.FindFirstPackage<EDPSummary>(x => !x.IsOldVersion && x.Methods.FirstOrDefault(meth => meth.ID == ddid) != null, true);
                if (edpSummary != null)
                    missingPackages.Add(edpSummary);
            }
        }

        // Each ID in additionalDDids is checked with HasFramework and, if missing, looked up as an
        // EFP package by ID.
        foreach (var efpID in additionalDDids.EnsureNotNull())
            if (HostHelpers.BspManager.HasFramework(efpID) == false)
            {
                var efpSummary = catalogManager.FindPackageById<DownloadablePackageCatalog.EFPSummary>(efpID);

                if (efpSummary != null)
                    missingPackages.Add(efpSummary);
            }

        if (!additonalEFPs.IsNullOrEmpty())
        {
            // An ID counts as installed if any installed package provides it, or if the resolved
            // BSP's own frameworks provide it by ClassID, or by ID when ClassID is null.
            HashSet<string> allEFPs = HostHelpers.BspManager.Packages.SelectMany(efp => efp.Frameworks.EnsureNotNull().Select(e => e.ID)).WhereNotNull().ToHashSet();
            HashSet<string> mcuSpecificEFPs = (bsp?.BSP?.Frameworks).EnsureNotNull().Select(fw => fw.ClassID ?? fw.ID).WhereNotNull().ToHashSet();

            foreach (var fwID in additonalEFPs.EnsureNotNull())
            {
                if (!allEFPs.Contains(fwID) && !mcuSpecificEFPs.Contains(fwID))
                {
                    var efpSummary = catalogManager.FindFirstPackage<DownloadablePackageCatalog.EFPSummary>(x => x.Frameworks?.FirstOrDefault(fw => fw.ID == fwID) != null, true);
                    if (efpSummary != null)
                        missingPackages.Add(efpSummary);
                }
            }
        }

        if (missingPackages.Count > 0)
        {
            // One tab-indented line per package. Old versions get their version in brackets, for
            // example "\tSome package (1.2)".
            string text = String.Join("\r\n", missingPackages.ArraySelect(p => "\t" + p.PackageDescription + (p.IsOldVersion ? " (" + p.PackageVersion + ")" : "")));
            if (!MessageDialogs.AskWarning("The following packages referenced by " + templateName + " are missing:\r\n" + text + "\r\nDownload them automatically?"))
                throw new OperationCanceledException();

            // All missing packages are installed in one batch, followed by one reinitialization of
            // the statics.
            PackageDownloader.InstallPackages(missingPackages.Select(p => p.ToInstallationJob(null)).ToList(), false);
            HostHelpers.InitializeStatics();
            reloadToolchains = true;
        }

        return reloadToolchains;
    }

	/// <summary>
	/// Converts an imported directory tree recursively, putting header files and source files into
	/// separate lists. Each file carries its per-file settings.
	/// </summary>
	public static GalleRio.VirtualDirRecord BuildVirtualDirRecord(BSPEngine.ImportedExternalProject.VirtualDirectory dir)
	{
		VirtualDirRecord rec = new VirtualDirRecord() { ShortName = dir.Name };
		foreach (var file in dir.Files.EnsureNotNull())
		{
			if (file.IsHeader)
				rec.HeaderFiles.Add(new GalleRio.VirtualDirRecord.FileRecord(file.FullPath) { AdditionalConfiguration = ToAdditionalConfiguration(file) });
			else
				rec.SourceFiles.Add(new GalleRio.VirtualDirRecord.FileRecord(file.FullPath) { AdditionalConfiguration = ToAdditionalConfiguration(file) });
		}
		foreach (var subdir in dir.Subdirectories.EnsureNotNull())
			rec.Subdirs.Add(BuildVirtualDirRecord(subdir));
		return rec;
	}


	/// <summary>
	/// Maps an object path to ObjectFileName under $(IntDir) and adds ExcludedFromBuild for each
	/// excluding configuration. Returns null instead of the object when Settings is still null
	/// after this.
	/// </summary>
	private static AdvancedFileConfiguration ToAdditionalConfiguration(BSPEngine.ImportedExternalProject.ImportedFile file)
	{
		var settings = new AdvancedFileConfiguration();

		if (!String.IsNullOrEmpty(file.ObjectFilePath))
			settings.AddSetting("ObjectFileName", "$(IntDir)" + file.ObjectFilePath, null);
		foreach (var c in file.Configurations.EnsureNotNull())
		{
			if (c.IsExcludedFromBuild)
				settings.AddSetting("ExcludedFromBuild", "true", c.ConfigurationName);
		}
		if(settings.Settings == null)
			return null;
		
		return settings;
	}

    public ToolchainKey CurrentToolchainKey
    {
        // Builds a new key from the profile on each read, so it follows ChangeToolchain
        // immediately.
        get { return new ToolchainKey(Profile.ToolchainID, Profile.ToolchainVersion); }
    }

	/// <summary>
	/// Updates and saves only the profile; _Toolchain, resolved in the constructor, keeps its
	/// value.
	/// </summary>
	public void ChangeToolchain(ToolchainKey toolchainID)
	{
		Profile.ToolchainID = toolchainID.ID;
		Profile.ToolchainVersion = toolchainID.Version;
		SaveProfile();
	}

    public void SaveProfile()
    {
        if(ProfileFilePath == null)
            return; //In-memory profiles are not persisted to the disk
        
        // The file is made writable before the XML is written over it.
        HostHelpers.AppServices.ProjectRegistry?.MakeFileWritable(ProfileFilePath);
        XmlTools.SaveObject(Profile, ProfileFilePath);
    }

    public IEnumerable<IProjectTargetResolver> GetItems(ProjectContext4 context) => null;


    public bool IsConnected => false;

    public IBuildContext2 Query(ProjectContext4 context, object instance)
    {
        // A quick toolchain override on the instance takes precedence over the
        // constructor-resolved toolchain.
        ManagedToolchain tc = (instance as ConfigurationModel)?.QuickToolchainOverride ?? ToolchainInstance;
        return new ConfigurationRefresher(context, ProfileFilePath, Profile, tc, this, instance as ConfigurationModel);
    }

    /// <summary>
    /// Each framework is indexed by both ID and ClassID. Assignment through the indexer means a
    /// later framework with the same key replaces an earlier one instead of throwing.
    /// </summary>
    public static Dictionary<string, EmbeddedFramework> IndexFrameworksById(IEnumerable<EmbeddedFramework> fws)
    {
        Dictionary<string, EmbeddedFramework> result = new Dictionary<string, EmbeddedFramework>();
        foreach (var fw in fws)
        {
            result[fw.ID] = fw;
            if (fw.ClassID != null)
                result[fw.ClassID] = fw;
        }
        return result;
    }

    /// <summary>
    /// TOOLCHAIN_ROOT is set whenever the toolchain has a location. The MCU and BSP variables need
    /// ExportAdvancedBuildVariables and a full ConfigureMcu, which can throw under non-default
    /// redirection rules. Missing BSP values are exported as empty strings.
    /// </summary>
    public void ExportBuildVariables(VariableManager registry)
	{
        if (_Toolchain?.Location != null)
            registry.SetVariable("TOOLCHAIN_ROOT", _Toolchain.Location);

        if (ProjectSettings.ExportAdvancedBuildVariables)
        {
            var mcu = ConfigureMcu(Profile.McuID, Profile.MCUProperties, null);
            registry.SetVariable("MCU_ID", mcu.ExpandedMCU.ID);
            registry.SetVariable("BSP_ROOT", mcu.BSP?.Directory ?? "");
            registry.SetVariable("BSP_ID", mcu.BSP?.BSP?.PackageID ?? "");
            registry.SetVariable("BSP_VERSION", mcu.BSP?.BSP?.PackageVersion ?? "");
        }
    }

	/// <summary>
	/// Framework ID precedence: the explicit embeddedTestFramework, then the descriptor name, then
	/// the profile. Without Admin, the latter two are dropped, but an explicit framework still
	/// applies.
	/// </summary>
	public TestFrameworkInfo CreateTestHost(ProjectContext4 context, object instance, TestFrameworkDefinition embeddedTestFramework)
	{
		ToolchainDescriptor descriptor = (instance as ConfigurationModel)?.Descriptor;

		string fwID;
		if (descriptor != null)
			fwID = descriptor.Name;
		else
			fwID = Profile?.TestFrameworkID;

		if(!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
			fwID = null;

		fwID = embeddedTestFramework?.ID ?? fwID;
		if(fwID == null)
			return null;
		
		// An unknown framework ID returns null. Otherwise the subproject ID returned by the loader
		// is kept alongside the definition.
		TestFrameworkDefinition def = HostHelpers.LoadTestFramework(fwID, out string subprojectID);
		if(def == null)
			return null;

		TestFrameworkInfo properties = new TestFrameworkInfo() { Definition = def, Subproject = subprojectID };

		if(descriptor != null)
		{
			properties.Variables = descriptor.Properties;
		}
		else
			properties.Variables = PropertyDictionary.ReadPropertyDictionary(Profile.TestFrameworkProperties);
		
		properties.Platform = TestFrameworkInfo.CreateTestPlatform(def, ToolchainType.Embedded);
		return properties;
	}

	/// <summary>
	/// BSP_VERSION is written only when known. The subdirectory and relative path are written as
	/// empty strings, so older values are overwritten.
	/// </summary>
	internal void WriteProjectProperties(IVCConfiguration codeModel, EmbeddedProfile profile = null)
	{
		EmbeddedProfile actualProfile = profile ?? Profile;
		codeModel.SetCustomPropertyValue("EmbeddedGeneral", "BSP_ID", actualProfile.BspID);
		if (actualProfile.BspVersion != null)
			codeModel.SetCustomPropertyValue("EmbeddedGeneral", "BSP_VERSION", actualProfile.BspVersion);
		codeModel.SetCustomPropertyValue("EmbeddedGeneral", "InPlaceBSPSubdir", actualProfile.BSPSubdirectory ?? "");
		codeModel.SetCustomPropertyValue("EmbeddedGeneral", "RelativeBSPPath", actualProfile.RelativeBSPPath ?? "");
	}

	/// <summary>
	/// ARMCC gets the classic flags in COMMONFLAGS. ARMClang gets clang flags for C and C++ and
	/// classic flags for the assembler and linker. uint.MaxValue marks an unset base address; for
	/// example, RAMBase 0x20000000 adds "--rw-base 0x20000000".
	/// </summary>
	public static void ApplyKeilFlags(ToolFlags flags, MCU mcu, KeilExtension keil, ToolchainSubtype subtype)
	{
		if (keil != null)
		{
			var def = KnownFiles.KeilCpuTypes.Value?.FirstOrDefault(d => d.ID == keil.CPUType);
			if (def != null)
			{
				if (subtype == ToolchainSubtype.ARMCC)
					flags.COMMONFLAGS = LoadedBSP.Combine(flags.COMMONFLAGS, def.ClassicFlags);
				else if (subtype == ToolchainSubtype.ARMClang)
				{
					flags.CFLAGS = LoadedBSP.Combine(flags.CFLAGS, def.ClangFlags);
					flags.CXXFLAGS = LoadedBSP.Combine(flags.CXXFLAGS, def.ClangFlags);
					flags.ASFLAGS = LoadedBSP.Combine(flags.ASFLAGS, def.ClassicFlags);
					flags.LDFLAGS = LoadedBSP.Combine(flags.LDFLAGS, def.ClassicFlags);
				}
			}
			if (mcu.RAMBase != uint.MaxValue)
				flags.LDFLAGS = LoadedBSP.Combine(flags.LDFLAGS, string.Format("--rw-base 0x{0:x8}", mcu.RAMBase));

			if (mcu.FLASHBase != uint.MaxValue)
				flags.LDFLAGS = LoadedBSP.Combine(flags.LDFLAGS, string.Format("--ro-base 0x{0:x8}", mcu.FLASHBase));

			if (!string.IsNullOrEmpty(keil.EntryPoint))
				flags.LDFLAGS = LoadedBSP.Combine(flags.LDFLAGS, "--entry " + keil.EntryPoint);

			if (!string.IsNullOrEmpty(keil.FirstSymbol))
				flags.LDFLAGS = LoadedBSP.Combine(flags.LDFLAGS, "--first " + keil.FirstSymbol);
		}
	}

	/// <summary>
	/// Returns true whenever a profile exists, even if nothing was persisted. definition_only skips
	/// the assignment but still saves or commits the current value.
	/// </summary>
	public bool TrySetMcuDefinitionFile(ProjectContext4 wizardContext, string mcuDefinitionFile, bool definition_only)
	{
		if (Profile != null)
		{
            if(!definition_only)
                Profile.MCUDefinitionFile = mcuDefinitionFile;

            if (ProfileFilePath != null)
				SaveProfile();
			else if(Profile is CMakeEmbeddedProfile lp)
            {
                IProjectConfiguration cq = HostHelpers.AppServices.ProjectRegistry.FindProjectBySettingsFile(((ProjectInfo2)wizardContext).ProjectSettings2.SavedFileName);
				if(cq?.GetReport() is EmbeddedCMakeProject cs)
				{
                    // CMake profiles store the path relative to the project. For example,
                    // "$(ProjectDir)\cfg\mcu.xml" becomes "cfg\mcu.xml" before the model commits
                    // it.
                    Profile.MCUDefinitionFile = Profile.MCUDefinitionFile.Replace("$(ProjectDir)", "").TrimStart('\\', '/');
                    cs.Model.CommitEmbeddedProfile(Profile);
				}
            }

			return true;
		}
		return false;
	}

	/// <summary>
	/// Tries three sources in order: the override file, then the linker script (Admin only), then
	/// the MCU's memory map plus the profile's extra memories. A failed file load is logged and
	/// falls through to the next source.
	/// </summary>
	public AdvancedMemoryMap LoadMemoryMap(BSP.ConfiguredMCU selectedMCU, LinkerScriptInfo linkerScript, ProjectContext4 context)
    {
		if(ProjectSettings.MemoryMapOverride != null)
		{
            // The override is macro-expanded first, then joined to the project folder; rooted
            // results replace the folder.
            var file = Path.Combine(_SolutionDirPath, context.CommandTransformer.Expand(ProjectSettings.MemoryMapOverride));
            try
            {
                if (!File.Exists(file))
                    throw new FileNotFoundException("Missing " + file);

                return XmlTools.LoadObject<AdvancedMemoryMap>(file);
            }
            catch(Exception ex)
            {
                Logger.Default.LogException(ex, "failed to load custom memory list file");
            }
        }

        if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
        {
            // The linker script is used when settings request it or when no MCU memory layout is
            // available.
            if (ProjectSettings.MemoryListSource == VisualGDB.Backend.Subsystems.Project.EmbeddedMemoryListSource.LinkerScript || selectedMCU == null || !selectedMCU.HasMemoryLayout)
            {
                if (linkerScript.IsValid)
                {
                    try
                    {
                        if (!File.Exists(linkerScript.Path))
                            throw new FileNotFoundException("Missing " + linkerScript.ToString());

                        return LinkerScriptParser.PopulateEmbeddedMemoryMap(linkerScript.Path, context.MapPaths(ProjectSettings.LinkerScriptIncludeSearchPath), new OutputLineHandler2(((ProjectInfo2)context).WriteLine));
                    }
                    catch(Exception ex)
                    {
                        Logger.Default.LogException(ex, "failed to load the embedded memory list from the linker script file");
                    }
                }
            }
        }

        if (selectedMCU == null)
            return null;

        var mcu = selectedMCU.ExpandedMCU;
        if (mcu == null)
            return null;

        var map = mcu.GetEffectiveMemoryMap();
        if (map == null)
            return null;

        // Extra memories from the profile are converted with ToMCUMemory and appended after the
        // MCU's own entries.
        return map.Concat(Profile.ExtraMemories?.Select(m => m.ToMCUMemory()));
    }
}
