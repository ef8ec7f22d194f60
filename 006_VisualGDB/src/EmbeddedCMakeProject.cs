/*
 * Adds an embedded CMake project type. It turns the CMake code model into typed target
 * configurations and links them to BSPs, frameworks, test frameworks and resources.
 * BuildTargetModel runs two passes over the targets. The first gives each target a Host object
 * chosen by its rule type. The second resolves links between targets, so it needs every Host
 * already set. The build, debug, tree-view, template and file-copy members then read these Host
 * objects. A BspPackageLoader stays alive across model rebuilds, so loaded BSPs and framework
 * definitions are reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using VisualGDBProjectHelpers;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;
using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Embedded.CMake;
using VisualGDB.Common_GUI.WPF.Embedded.Classic;
using MeldeTia.Tools;
using BSPEngine;
using static ProjectConfigurations;
using AddNewProjectItemWindow = VisualGDB.Common_GUI.WPF.AddNewProjectItemWindow;

/// <summary>
/// Project class whose behaviour depends on the Host object that BuildTargetModel attaches to each
/// build target.
/// </summary>
class EmbeddedCMakeProject : ProjectBase
{
    /// <summary>
    /// Lives as long as the project, so its BSP and framework caches survive every call to
    /// BuildTargetModel.
    /// </summary>
    private readonly BspPackageLoader BSPFramework;

	/// <summary>
	/// Installs NodeViewFactory, which picks a tree node class for each target from the Host type
	/// set during model building.
	/// </summary>
	public EmbeddedCMakeProject(ProjectHost loader, VisualGDBProjectSettings2 settings) : base(loader, settings)
	{
		BSPFramework = new BspPackageLoader();
		NodeFactory = new NodeViewFactory();
	}

    /// <summary>
    /// The Model property casts EditManager back to EmbeddedTargetNode, so it throws
    /// InvalidCastException if EditManager holds any other type.
    /// </summary>
    protected override CMakeEditManager CreateModel()
    {
        return new EmbeddedTargetNode(this);
    }

    public EmbeddedTargetNode Model
    {
        get { return (EmbeddedTargetNode)EditManager; }
    }

    /// <summary>
    /// Returns the default struct when the target, its Info or its name is null, or when the
    /// BSP_ALIAS lookup for the name yields null. That default has a null project, so its RootPath
    /// is null.
    /// </summary>
    public BspReference GetBspReference(ProjectModel.BuildTarget t)
    {
        var prefix = t?.Info?.name;
        if (prefix == null)
            return default(BspReference);

        var path = ExtensionsJoin.JoinPrefixed(TestFramework, prefix, "BSP_ALIAS");
        if (path == null)
            return default(BspReference);
        return new BspReference(this, path);
    }
    /// <summary>
    /// Adds a new platform configuration, with Windows project settings and local GDB debugging,
    /// next to the existing ones. Any failure, including a duplicate name, ends up in the dialog
    /// handler in the catch block.
    /// </summary>
    public void AddSimulationPlatform()
    {
        try
        {
            // The flag tells the window whether there are no configurations yet. A null result
            // ends the method without changing anything.
            var parameters = AddSimulationPlatformWindow.Run(ProjectSettings2.Configurations.IsNullOrEmpty());
            if (parameters == null)
                return;
            // A null configuration list is replaced by a new empty list, so later steps can add to
            // it.
            var configs = ProjectSettings2.Configurations ?? new List<VisualGDBConfiguration>();
            // Platform names must be unique. Adding an existing name throws, and nothing is saved.
            if (configs.FirstOrDefault(c => c.PlatformName == parameters.PlatformName) != null)
                throw new Exception("'" + parameters.PlatformName + "' already exists.");
            var updatedPlatforms = new List<string>();
            var renamedPlatforms = new List<string>();
            // With no configurations yet, the main platform is added first so it stays beside the
            // new one. If the user renamed it, the old name goes to renamedPlatforms and the new
            // name to updatedPlatforms. For example, renaming it to "ARM" and adding "Sim" gives
            // renamed [MainPlatformName] and updated ["ARM", "Sim"].
            if (configs.Count == 0)
            {
                string name = MainPlatformName;
                if (parameters.NewMainPlatformName != null && parameters.NewMainPlatformName != MainPlatformName)
                {
                    name = parameters.NewMainPlatformName;
                    renamedPlatforms.Add(MainPlatformName);
                    updatedPlatforms.Add(parameters.NewMainPlatformName);
                }
                configs.Add(new VisualGDBConfiguration { PlatformName = name });
            }

            // Uses a clone of the active CMake build settings with the chosen toolchain set on it.
            // If the active build settings are not CMake settings, the 'as' cast yields null and
            // the method throws.
            var settings = (ActiveContext.ProjectSettings2.Build as CMakeBuildSubsystemSettings)?.Clone();
            if (settings == null)
                throw new Exception("Failed to load CMake build settings");

            settings.ToolchainID = parameters.Toolchain.Key;
            // The debugger launches the selected CMake target with its arguments and launch
            // directory, through the $(SelectedCMakeTarget...) variables, rather than a fixed
            // program path.
            configs.Add(new VisualGDBConfiguration
            {
                PlatformName = parameters.PlatformName,
                ProjectSettingsOverride = new WindowsProjectSubsystemSettings(),
                BuildSettingsOverride = settings,
                DebugSettingsOverride = new VisualGDB.Backend.Subsystems.Debugging.LocalDebugSubsystemSettings
                {
                    LaunchGDBSettings = new GDBLaunchParametersNewInstance
                    {
                        DebuggedProgram = "$(SelectedCMakeTarget)",
                        ProgramArguments = "$(SelectedCMakeTargetArgs)",
                        WorkingDirectory = "$(SelectedCMakeTargetLaunchDir)",
                    }
                },
            });
            updatedPlatforms.Add(parameters.PlatformName);
            // The configurations are saved before RebuildSettings is called, so the rebuild sees
            // the new platform and any renamed main platform.
            SaveConfigurations(configs);
            HostHelpers.AppServices.ProjectRegistry.ProjectCollection.RebuildSettings(updatedPlatforms.ToArray(), null, renamedPlatforms.ToArray(), null);
            MessageDialogs.ShowInfo("Added the '" + parameters.PlatformName + "' platform. Use Visual Studio Configuration Manager to select it.");
        }
        catch (Exception ex)
        {
            MessageDialogs.HandleException(ex);
        }
    }

    /// <summary>
    /// Matches by UniqueID. A null target gives null, but a target with no matching item throws
    /// instead of returning null.
    /// </summary>
    public CMakeTargetItem FindTargetObject(ProjectModel.BuildTarget target)
    {
        if (target == null)
            return null;

        return Targets.FirstOrDefault(t => t.Target2.UniqueID == target.UniqueID) 
            ?? throw new Exception("Could not find a target object for " + target.UniqueID);
    }

    /// <summary>
    /// Adds embedded data to the base build info: resource files as extra dependencies, the CMake
    /// extension with the startup target's BSP and test framework, and the linker script.
    /// </summary>
    protected override void ApplyProjectInfoForBuilding(IDELevelProjectInfoForBuilding info, BuildConfiguration configuration)
	{
		base.ApplyProjectInfoForBuilding(info, configuration);

		// Gathers the resource files that BuildTargetModel stored in ConfigFiles on every
		// configured target, so changes to them count as build dependencies.
		List<string> deps = new List<string>();
		foreach (var t in Targets)
            if (t.Target2.Host is ConfigurationBase cfg && cfg.ConfigFiles != null)
                foreach (var r in cfg.ConfigFiles)
                    deps.Add(r.FullPath);

		// The extension and memory-usage output are set only when the base gave CMake info. The
		// linker script step below runs either way.
		if (info.CMakeInfo != null)
		{
			var ide=new EmbeddedCMakeExtension();
			info.CMakeInfo.ShowMemoryUsageOutput = true;
			info.CMakeInfo.Extension = ide;
			info.CMakeInfo.ExtraDependencies = deps.ToArray();
            // References are filled in only when the startup target has a links list.
            if (StartupTarget?.Target2?.References?.links != null)
			{
				ide.StartupTargetReference = new CMakeTargetReference(StartupTarget.Target2);
				// For a bsp_exe host, ConfigOwner is the linked BSP target and SourceFile is the
				// linked test framework target; both were set in the second pass of
				// BuildTargetModel.
				if (StartupTarget.Target2?.Host is FileConfiguration2 friendlyInfo)
				{
                    if (friendlyInfo.ConfigOwner != null)
						ide.BSPReference = new CMakeTargetReference(friendlyInfo.ConfigOwner);
                    if (friendlyInfo.SourceFile != null)
						ide.TestFWReference = new CMakeTargetReference(friendlyInfo.SourceFile);
				}
			}
		}
        // Uses the LINKER_SCRIPT value stored on a bsp_exe host. Null or empty names are skipped.
        var execInfo = StartupTarget?.Target2?.Host as FileConfiguration2;
        if (!string.IsNullOrEmpty(execInfo?.FileName))
            info.KnownLinkerScript = new LinkerScriptInfo(execInfo.FileName, null);
    }


    /// <summary>
    /// Passes the titles of all libraries linked to the startup target to the
    /// EmbeddedCMakeExtension set in ApplyProjectInfoForBuilding. Links with no target or title are
    /// dropped.
    /// </summary>
    protected override void ApplyProjectInfoForDebugging(IDELevelProjectInfoForDebugging info, BuildConfiguration configuration, CMakeTargetItem startupTarget)
    {
        base.ApplyProjectInfoForDebugging(info, configuration, startupTarget);
        if (startupTarget.Target2?.References?.links != null)
        {
            if (info.CMakeInfo?.Extension is EmbeddedCMakeExtension ext)
                ext.AllReferencedLibraries = startupTarget.Target2.References.links.Select(t => t.To?.Title).WhereNotNullArray();
        }
    }

    /// <summary>
    /// A target counts as a find_bsp target when the statement that defined it is named "find_bsp".
    /// </summary>
    protected override bool IsFindBspTarget(ProjectModel.BuildTarget t)
    {
        return t?.Session?.Definition.Target.StatementName == "find_bsp";
    }

    /// <summary>
    /// Reports through wasEnabled whether coverage instrumentation was already on for the startup
    /// target's BSP, and turns it on if it was off. Throws when the startup target has no BSP owner
    /// or the property has an unexpected type.
    /// </summary>
    public void CoverageInstrumentationEnabled(out bool wasEnabled)
    {
        var bsp = (GetStartupTarget(true).Target2?.Host as ConfigurationBase)?.ConfigOwner;
        if (bsp == null)
            throw new Exception("Failed to locate the BSP target for the startup target");

        var bspRunner = Model.GetTargetPropertyList(bsp);
        var instrProp = bspRunner.GetProperty("cc.instrumentation.coverage", true);
        // The property is read as a named value ("1" means on) when it supports that. Otherwise
        // it is treated as a toggle.
        if (instrProp is ArgumentModel.IEditableNamed tpd)
            wasEnabled = tpd.FirstValue == "1";
        else if (instrProp is ArgumentModel.IToggleable tsp)
            wasEnabled = tsp.IsEnabled;
        else
            throw new Exception("Unexpected property type: "+ instrProp?.GetType());
        // Writes only when the property was off, so an enabled property is left as it was.
        if (!wasEnabled)
        {
            if (instrProp is ArgumentModel.IEditableNamed tp)
                tp.FirstValue = "1";
            else if (instrProp is ArgumentModel.IToggleable toggle)
                toggle.IsEnabled = true;
        }
    }

    /// <summary>
    /// Paths inside an imported BSP's directory become ${BSP_ROOT}-relative with forward slashes.
    /// For example, BspPath C:\BSP and file C:\BSP\src\a.c give "${BSP_ROOT}/src/a.c". The prefix
    /// test ignores case.
    /// </summary>
    public override string GetSourceLocation(ProjectModel.BuildTarget target, ChildItemNode file, bool allowOutsidePaths = false)
    {
        if (target?.Host is LoadedConfiguration bspImport && bspImport.HasBspPath)
        {
            var full = Path.GetFullPath(file.FullPath);
            var bsp = Path.GetFullPath(bspImport.BspPath);
            if (full.StartsWith(bsp, StringComparison.InvariantCultureIgnoreCase))
                return "${BSP_ROOT}" + full.Substring(bsp.Length).Replace('\\', '/');
        }
        // Files outside the BSP go through the TestFramework settings first and reach the base path logic
        // only when that yields null.
        return TestFramework?.Settings?.ResolveVariablePath(file.FullPath) ?? base.GetSourceLocation(target, file, allowOutsidePaths);
    }

    /// <summary>
    /// Falls back to the enum default when there is no active context, toolchain or BSP toolchain.
    /// </summary>
    public BSPEngine.ToolchainSubtype ToolchainSubtype
    {
        get
        {
            return ActiveContext?.Toolchain2?.BSPToolchain?.Toolchain?.Subtype ?? default(BSPEngine.ToolchainSubtype);
        }
    }

    /// <summary>
    /// Null when any link in the toolchain chain is missing.
    /// </summary>
    public string GnuTargetId
    {
        get
        {
            return ActiveContext?.Toolchain2?.BSPToolchain?.Toolchain?.GNUTargetID;
        }
    }

    /// <summary>
    /// True when any configuration has a WindowsProjectSubsystemSettings override, such as the
    /// platforms that AddSimulationPlatform creates.
    /// </summary>
    public bool HasWindowsProjectConfiguration => ((ProjectBase)this).ProjectSettings2.Configurations?.FirstOrDefault(cfg => cfg.ProjectSettingsOverride is WindowsProjectSubsystemSettings) != null;

    /// <summary>
    /// Two passes over the CMake targets: first a Host is attached to each by rule type, then
    /// cross-target links, frameworks and resources are resolved. Any exception logs and falls back
    /// to the base model.
    /// </summary>
    protected override CMakeTargetItem BuildTargetModel(ProjectModel database, bool liveUpdate, BuildRequest2 request, BuildPaths paths)
    {
        try
        {
            // Copied into an array because the targets are walked twice.
            var targetArr = database.AllTargets.ToArray();
            Dictionary<string, ProjectModel.BuildTarget> allTargets = new Dictionary<string, ProjectModel.BuildTarget>();

            foreach (var target in targetArr)
            {
                // Name index used later for resource owners and linked targets. A later target
                // with the same name replaces an earlier one.
                allTargets[target.Info.name] = target;
                var name = target.Info.name;
                var type = target.Session.RuleEntry?.definition.Name;
                // Picks the Host type from the rule definition name. Unknown or null names leave
                // Host unchanged.
                switch (type)
                {
                    case "bsp":
                    case "standalone_bsp":
                        LoadedConfiguration hw;
                        // A non-empty CONFIGURABLE_PROJECT value makes this an externally managed
                        // configuration. Otherwise it is a BSP loaded from its SOURCE directory.
                        var configurable = ExtensionsJoin.JoinSurrounded(TestFramework, name, "CONFIGURABLE_PROJECT");
                        if (!string.IsNullOrEmpty(configurable))
                            hw = new ManagedConfiguration
                            {
                                DisplayUnname = configurable,
                                ManagedName = ExtensionsJoin.JoinSurrounded(TestFramework, name, "CONFIGURATOR_ID"),
                                ManagedPath = ExtensionsJoin.JoinSurrounded(TestFramework, name, "GENERATED_PROJECT_PROFILE"),
                            };
                        else
                            hw = new LoadedConfiguration
                            {
                                BspPath = ExtensionsJoin.JoinSurrounded(TestFramework, name, "SOURCE"),
                                OutputPath = ExtensionsJoin.JoinSurrounded(TestFramework, name, "EXPLICIT_LOCATION"),
                            };

                        hw.IsDummy = ExtensionsJoin.JoinSurrounded(TestFramework, name, "COVERAGE_ENABLED") == "1";
                        // The value is split on ';'. When the lookup yields null, IncludePaths
                        // stays null.
                        hw.IncludePaths = ExtensionsJoin.JoinSurrounded(TestFramework, name, "TARGETS_EXCLUDED_FROM_COVERAGE")?.Split(';');
                        hw.DeviceName = ExtensionsJoin.JoinSurrounded(TestFramework, name, "MCU");
                        hw.ConfigOwner = target;
                        hw.Toolchain = ActiveContext?.Toolchain2;

                        // The BSP is loaded and attached only when the ID is non-empty. Loads go
                        // through the BspPackageLoader cache, keyed by ID and source.
                        var bspAlias = new BspKey(ExtensionsJoin.JoinSurrounded(TestFramework, name, "ID"), ExtensionsJoin.JoinSurrounded(TestFramework, name, "SOURCE"));
                        if (!string.IsNullOrEmpty(bspAlias.ID))
                            BSPFramework.ApplyBspToConfiguration(ActiveContext?.Toolchain2?.BSPToolchain, bspAlias, hw);

                        target.Host = hw;
                        break;
                    case "testfw":
                        var test = new TestConfiguration();
                        test.ToolchainName = ExtensionsJoin.JoinSuffixed(TestFramework, name, "FRAMEWORK_ID");
                        // LoadTestFramework also fills test.TestName through the out parameter.
                        test.TestFramework = HostHelpers.LoadTestFramework(test.ToolchainName, out test.TestName);
                        target.Host = test;
                        break;
                    // NullIfEmpty turns empty lookups into null, which the linker script check in
                    // ApplyProjectInfoForBuilding depends on.
                    case "bsp_exe":
                        target.Host = new FileConfiguration2
                        {
                            FileName = ExtensionsJoin.JoinPrefixed(TestFramework, name, "LINKER_SCRIPT").NullIfEmpty(),
                            FileDirectory = ExtensionsJoin.JoinPrefixed(TestFramework, name, "EXPLICIT_LINKER_SCRIPT").NullIfEmpty(),
                        };
                        break;
                    case "bsp_lib":
                        target.Host = new BasicConfiguration();
                        break;
                    case "bsp_framework":
                        // A FRAMEWORK_TYPE value that cannot be parsed becomes the default enum
                        // value through GetValueOrDefault.
                        target.Host = new EmbeddedConfiguration
                        {
                            ToolchainName = ExtensionsJoin.JoinSuffixed(TestFramework, name, "FRAMEWORK_ID"),
                            FrameworkPath = ExtensionsJoin.JoinSuffixed(TestFramework, name, "FRAMEWORK_CAPTION"),
                            FrameworkType = EnumConverter<EmbeddedFrameworkType>.Parse(ExtensionsJoin.JoinSuffixed(TestFramework, name, "FRAMEWORK_TYPE")).GetValueOrDefault(),
                        };
                        break;
                    case "standalone_framework":
                        target.Host = new StandaloneConfiguration
                        {
                            ToolchainName = ExtensionsJoin.JoinSuffixed(TestFramework, name, "FRAMEWORK_ID"),
                            FrameworkPath = ExtensionsJoin.JoinSuffixed(TestFramework, name, "FRAMEWORK_CAPTION"),
                            StandaloneName = ExtensionsJoin.JoinSuffixed(TestFramework, name, "FRAMEWORK_LOCATION"),
                        };
                        break;
                    case "auxiliary_exe_output":
                        target.Host = new MarkerConfiguration();
                        break;
                    case "resource_header":
                        target.Host = new IndexConfiguration();
                        break;
                    case "resource_object":
                        target.Host = new HeaderConfiguration();
                        break;
                    case "embedded_target":
                        target.Host = new LinkedConfiguration
                        {
                            LinkedName = ExtensionsJoin.JoinPair(TestFramework, name, "SOURCE_TARGET")
                        };
                        break;
                    default: 
                        break;
                }

                // Every target given a ConfigurationBase host has IsEnabled set from whether its
                // IS_DUMMY lookup equals "1".
                if (target.Host is ConfigurationBase emTarget)
                    emTarget.IsEnabled = ExtensionsJoin.JoinPrefixed(TestFramework, name, "IS_DUMMY") == "1";
            }

            // Second pass: the Host types of linked targets are known now, so each link can be
            // classified.
            foreach (var target in targetArr)
            {
                if (target.Host is ConfigurationBase iect)
                {
                    if (target?.References?.links != null)
                    {
                        foreach (var r in target.References.links)
                        {
                            // A link to a BSP target sets ConfigOwner; with several such links,
                            // the last one wins. Embedded frameworks also add their own target to
                            // that BSP's Dependencies.
                            if (r.To?.Host is LoadedConfiguration descendant)
                            {
                                iect.ConfigOwner = r.To;
                                if (iect is EmbeddedConfiguration)
                                    descendant.Dependencies.Add(target);
                            }
                            else if (r.To?.Host is TestConfiguration && iect is FileConfiguration2 info)
                            {
                                // A bsp_exe target that links to a test framework target records
                                // it as SourceFile.
                                info.SourceFile = r.To;
                            }
                        }
                    }

                    // Standalone frameworks load EFP.xml from their own directory. Other embedded
                    // frameworks are resolved only when they have both a BSP owner and a
                    // ToolchainName.
                    if (iect is StandaloneConfiguration efpImport && !efpImport.StandaloneName.IsNullOrEmpty())
                        efpImport.FrameworkDefinition = BSPFramework.LoadEmbeddedFramework(efpImport.StandaloneName);
                    else if (iect is EmbeddedConfiguration embFr)
                    {
                        if (iect.ConfigOwner?.Host is LoadedConfiguration descr && embFr.ToolchainName != null)
                        {
                            // A BSP framework is found among the owner BSP's frameworks by ClassID
                            // or ID. An EFP framework is looked up globally through BspManager.
                            if (embFr.FrameworkType == EmbeddedFrameworkType.BSP)
                                embFr.FrameworkDefinition = descr.LoadedBsp?.BSP?.Frameworks?.FirstOrDefault(f => f.ClassID == embFr.ToolchainName || f.ID == embFr.ToolchainName);
                            else if (embFr.FrameworkType == EmbeddedFrameworkType.EFP)
                                embFr.FrameworkDefinition = HostHelpers.BspManager.FindFramework(embFr.ToolchainName);
                        }
                    }

                    // Resource names are ';'-separated. Whitespace is trimmed first, and an empty
                    // string becomes null, which skips the block.
                    var rawResources = ExtensionsJoin.JoinPrefixed(TestFramework, target.Info.name, "REFERENCED_RESOURCES")?.Trim().NullIfEmpty();
                    if (rawResources != null)
                    {
                        // Relative SOURCE_FILE paths are resolved against the target's source
                        // directory.
                        var loc = new DebugContext(target.SourceDirectory, ItemSortOrder.d);
                        List<SourceFileEntry2> resources = new List<SourceFileEntry2>();
                        foreach (var referenced in rawResources.Split(';'))
                        {
                            SourceFileEntry2 res = null;
                            var rawLocation = ExtensionsJoin.JoinPair(TestFramework, referenced, "SOURCE_FILE");
                            // A resource without a SOURCE_FILE value leaves res null, so the check
                            // below skips it. Owner is null when the resource name is not a known
                            // target.
                            if (!string.IsNullOrEmpty(rawLocation))
                                res = new SourceFileEntry2
                                {
                                    Name = referenced,
                                    FullPath = loc.GetChild(PathUtils.NormalizePath(rawLocation)).FullPath,
                                    Target = target,
                                    Owner = allTargets.GetOrDefault(referenced),
                                    HeaderFile = ExtensionsJoin.JoinPair(TestFramework, referenced, "RESOURCE_HEADER"),
                                    Section = ExtensionsJoin.JoinPair(TestFramework, referenced, "SECTION"),
                                };
                            if (res?.Target != null)
                                resources.Add(res);
                        }
                        // ConfigFiles is replaced only when at least one resource is found, so an
                        // empty result keeps any earlier value.
                        if (resources.Count > 0)
                            iect.ConfigFiles = resources.ToArray();
                    }
                }
                // LinkedFile stays null when SOURCE_TARGET names no known target.
                if (target.Host is LinkedConfiguration importedTarget && !string.IsNullOrEmpty(importedTarget.LinkedName))
                    importedTarget.LinkedFile = allTargets.GetOrDefault(importedTarget.LinkedName);
            }

            // The snapshot is rebuilt only when the existing one is missing or does not match this
            // database.
            var model = RootNode as ModelSnapshot;
            if(model?.MatchesSource(database) != true)
                RootNode = new ModelSnapshot(this, database);

            var importer = (RootNode as ModelSnapshot);
            // Afterwards HasFailed always equals liveUpdate.
            if (importer.HasFailed != liveUpdate)
                importer.HasFailed = liveUpdate;

            // The startup target is returned once every Host and link is in place.
            return GetStartupTarget(true);
        }
        catch(Exception ex)
        {
            // Failures in the embedded-specific parsing fall back to the base model instead of
            // breaking project loading.
            Logger.Logger4.LogException(ex, "Failed to build Embedded CMake target model");
            return base.BuildTargetModel(database, liveUpdate, request, paths);
        }
    }

    /// <summary>
    /// Runs the external configurator for a managed BSP. Without a selection, it uses the first
    /// managed target. Throws when the chosen target is not managed or its configurator file cannot
    /// be found.
    /// </summary>
    public void UpdateExternalConfiguration(bool showModal, ProjectModel.BuildTarget selection = null)
    {
        if (selection == null)
            selection = AllTargets.FirstOrDefault(t => t.Host is ManagedConfiguration);
        var specificProject = selection.Host as ManagedConfiguration ?? throw new Exception("Failed to load the externally configurable project information");
        var configurator = HostHelpers.AppServices.Session.FindFile(specificProject.ManagedName) ?? throw new Exception("Failed to locate the external configurator");
        configurator.Apply(specificProject, showModal);
        // The code model is reloaded after the configurator applies its changes, so the target
        // tree shows them.
        ReloadCodeModel(false);
        MessageDialogs.ShowInfo("The project structure has been updated successfully.");
    }

    /// <summary>
    /// BSP targets are selectable only when they have a BSP path. Embedded framework targets are
    /// never selectable.
    /// </summary>
    public override bool IsSelectableItem(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode item)
    {
        if (!base.IsSelectableItem(item))
            return false;
        if (item.Category is ProjectModel.BuildTarget t)
        {
            if (t.Host is LoadedConfiguration bsp)
                return bsp.HasBspPath;
            if (t.Host is EmbeddedConfiguration)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Embedded framework targets that are not standalone are hidden unless they are also a
    /// LoadedConfiguration with a BSP path. Everything else goes to the base rule.
    /// </summary>
    public override bool IsVisibleItem(INamedResource resource)
    {
        if (resource is ProjectModel.BuildTarget t)
        {
            if (t.Host is EmbeddedConfiguration cfg && !(cfg is StandaloneConfiguration))
            {
                var bsp = cfg as LoadedConfiguration;
                if (bsp == null || !bsp.HasBspPath)
                    return false;
            }
        }
        return base.IsVisibleItem(resource);
    }

    /// <summary>
    /// In each template, Name holds the CMake command with $$TARGETNAME$$ and $$TARGETSOURCES$$
    /// placeholders and Path holds the starter source. For the library, Description holds a header
    /// declaring the function.
    /// </summary>
    public override AddNewProjectItemWindow.Item[] GetNewItemTemplates()
    {
        List<AddNewProjectItemWindow.Item> res = new List<AddNewProjectItemWindow.Item>
        {
            new AddNewProjectItemWindow.Item
            {
                Name = "Embedded Executable", FileNameBase = "Executable", Type = AddNewProjectItemWindow.ItemType.Executable,
                Tag = new ProjectTemplateInfo {Name = "add_bsp_based_executable(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$\r\n\tGENERATE_BIN\r\n\tGENERATE_MAP)", Path = "int main()\n{\n\tasm(\"nop\");\n\t//TODO: add your logic here\n\treturn 0;\n}\n",}
            },
            new AddNewProjectItemWindow.Item
            {
                Name = "Embedded Static Library", FileNameBase = "StaticLibrary", Type = AddNewProjectItemWindow.ItemType.StaticLibrary,
                Tag = new ProjectTemplateInfo {Name = "add_bsp_based_library(NAME $$TARGETNAME$$\r\n\tSOURCES $$TARGETSOURCES$$)", Path = "int $$TARGETNAME$$Function()\n{\n\treturn 123;\n}\n",Description = "#pragma once\r\n\r\n#ifdef __cplusplus\r\nextern \"C\"\r\n{\r\n#endif\r\n\r\nint $$TARGETNAME$$Function();\r\n\r\n#ifdef __cplusplus\r\n}\r\n#endif\r\n\r\n"}
            }
        };
        res.AddRange(GetFileItemTemplates());
        // The unit test item appears only behind the Admin feature flag. Its Tag is a callback
        // into AddUnitTestTarget instead of template text.
        if (FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
            res.Add(new AddNewProjectItemWindow.Item
            {
                Name = "Unit Test Executable", FileNameBase = "TestExecutable", Type = AddNewProjectItemWindow.ItemType.UnitTest,
                Tag = new RunResultHandler(AddUnitTestTarget)
            });
        return res.ToArray();
    }

    /// <summary>
    /// BSPs resolve to their BSP path and standalone frameworks to their directory, throwing if it
    /// is unknown. Executables and libraries resolve to the directory of their defining CMake file.
    /// Anything else goes to the base.
    /// </summary>
    public override string GetTargetName(ProjectModel.BuildTarget t, string originalLocation, bool AllowToCreateProjectFromBSP)
    {
        if (t.Host is LoadedConfiguration bsp && bsp.HasBspPath)
            return bsp.BspPath;
        if (t.Host is StandaloneConfiguration conf)
            return conf.StandaloneName ?? throw new Exception("Could not locate the directory for " + t.Info.name);
        if (t.Host is FileConfiguration2 || t.Host is BasicConfiguration)
        {
            if (t.Session?.Source.FilePath != null)
                return Path.GetDirectoryName(t.Session.Source.FilePath);
        }
        return base.GetTargetName(t, originalLocation, AllowToCreateProjectFromBSP);
    }

    /// <summary>
    /// Only BSP and embedded framework targets are referenceable.
    /// </summary>
    public override bool IsReferenceableItem(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode w)
    {
        if (w.Category is ProjectModel.BuildTarget src)
        {
            if (src.Host is LoadedConfiguration || src.Host is EmbeddedConfiguration)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Copies a BSP or framework file into the first executable that shares its BSP owner and adds
    /// it to that executable's sources. The user must confirm, and an existing copy is overwritten.
    /// </summary>
    public override void AddFileToExecutable(SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode w)
    {
		var source = ((w.Category as ProjectModel.BuildTarget)?.Host as ConfigurationBase)?.ConfigOwner;
        if (source == null)
            throw new Exception("Failed to locate the BSP corresponding to " + w.FullPath);

		// Picks the first bsp_exe target whose ConfigOwner is the same BSP target. Throws if none
		// exists.
		var exe = AllTargets.FirstOrDefault(t => t.Host is FileConfiguration2 f && f.ConfigOwner == source) ?? throw new Exception("No executables reference " + source.Info.name);
        var location = Path.GetFullPath(exe.SourceDirectory);
        var destFile = Path.Combine(location, w.Location.FileName);
        string note = null;
        // The confirmation text gains an overwrite warning only when the destination file already
        // exists.
        if (File.Exists(destFile))
            note = "\r\nTHE ORIGINAL CONTENTS OF " + destFile + " WILL BE OVERWRITTEN.";
        // Answering No throws OperationCanceledException, so no file is copied.
        if (!MessageDialogs.AskYesNo(w.Location.FileName + " will be copied to " + location + " and added directly to " + exe.Info.name + " so that you can edit it." + note + "\r\nThe original file will be excluded from building. Proceed?"))
            throw new OperationCanceledException();
        File.Copy(w.FullPath, destFile, overwrite: true);
        // The copied file is added by its file name relative to the executable's source directory.
        using (BuildSession session = new BuildSession())
            Model.WriteFolders(exe, new ChildItemNode[] { new DebugContext(exe.SourceDirectory, ItemSortOrder.c).GetChild(w.Location.FileName) }, session, null, AddOptions.c);
        HostHelpers.AppServices.ProjectRegistry.OpenFile(destFile, -1, -1, ExportFlags.b);
    }

    private void AddUnitTestTarget(AddNewProjectItemWindow.RunResult result)
    {
        Model.AddTestFrameworkSample(result.FinalName, result.Location);
    }

    /// <summary>
    /// Maps a request to a tree node. Checks run in order, so a host that is a
    /// StandaloneConfiguration gets PackageReferenceItem before the EmbeddedConfiguration check is
    /// tried.
    /// </summary>
    private class NodeViewFactory : ItemViewFactory
    {
        public override IProjectNode2 CreateView(ProjectBase defaults, BuildRequest3 request)
        {
            var project = (EmbeddedCMakeProject)defaults;
            if (request is BspItemData bspData)
                return new BspPackageItem(defaults, bspData);
            if (request is ProjectModel.BuildTarget target)
            {
                var host = target.Host;
                if (host is StandaloneConfiguration)
                    return new PackageReferenceItem(project, target);
                if (host is EmbeddedConfiguration)
                    return new FrameworkItem(project, target);
                if (host is FileConfiguration2)
                    return new PackageFolderItem(project, target, false);
                // Targets whose host fits none of the above, including a null host, get the
                // generic configurable node.
                return new ConfigurableItemBase(defaults, target, false);
            }
            if (request is ProjectModel.ReferenceList2 references)
                return new ReferenceGroupingFilter(defaults, references);
            if (request is ProjectModel.TargetReference reference)
                return new BspReferenceItem(defaults, reference);
            if (request is ConfigurationNode configurationNode)
                return new LinkedFileCommands(defaults, configurationNode, this);
            if (request is SourceFileEntry2 entry)
                return new EmbeddedResourceItem(project, entry);
            if (request is SubsystemNode subsystem)
                return new DefaultCommandSet(defaults, subsystem, this);
            if (request is ProjectReference projectReference)
                return new LinkerScriptItem(project, projectReference);
            return base.CreateView(defaults, request);
        }
    }

    /// <summary>
    /// Wraps an alias name found by GetBspReference. The default value has no project and a null
    /// alias.
    /// </summary>
    public struct BspReference
    {
        private readonly EmbeddedCMakeProject Project2;
        private readonly string AliasName;

        public BspReference(EmbeddedCMakeProject project, string aliasName)
        {
            Project2 = project;
            AliasName = aliasName;
        }

        public override string ToString()
        {
            return AliasName;
        }

        /// <summary>
        /// Null when there is no project or TestFramework. Otherwise it is the alias's ROOT lookup.
        /// </summary>
        public string RootPath
        {
            get
            {
                var descriptor = Project2?.TestFramework;
                if (descriptor == null)
                    return null;
                return ExtensionsJoin.JoinSurrounded(descriptor, AliasName, "ROOT");
            }
        }
    }

    /// <summary>
    /// Caches BSPs by key and standalone framework definitions by file path for the project's
    /// lifetime.
    /// </summary>
    private class BspPackageLoader
    {
        private readonly Dictionary<BspKey, LoadedBSP> bspCache;
        private readonly Dictionary<string, FrameworkCacheEntry> frameworkCache;

        public BspPackageLoader()
        {
            bspCache = new Dictionary<BspKey, LoadedBSP>();
            frameworkCache = new Dictionary<string, FrameworkCacheEntry>();
        }

        public void ApplyBspToConfiguration(LoadedToolchain toolchain, BspKey bspId, LoadedConfiguration configuration)
        {
            // A missing toolchain or an unresolved BSP leaves the configuration without LoadedBsp
            // and LoadedMcu.
            if (toolchain == null)
                return;
            var bsp = bspCache.GetOrInsert(bspId, id => HostHelpers.BspManager.FindBsp(toolchain, bspId.ID, bspId.Source));
            if (bsp == null)
                return;
            configuration.LoadedBsp = bsp;
            // The MCU is looked up by the DeviceName already read from the MCU lookup.
            configuration.LoadedMcu = bsp.FindMCUByID(configuration.DeviceName);
        }

        /// <summary>
        /// Returns the first framework in directory/EFP.xml, or null if the file is missing.
        /// </summary>
        public EmbeddedFramework LoadEmbeddedFramework(string directory)
        {
            string file = Path.Combine(directory, "EFP.xml");
            if (!File.Exists(file))
                return null;
            // A cached entry is used only while the file's last write time matches the time stored
            // with it. Editing the file forces a reload.
            if (frameworkCache.TryGetValue(file, out var cached) && File.GetLastWriteTime(file) == cached.LastModified)
                return cached.Framework;
            EmbeddedFramework framework = null;
            try
            {
                // Parse errors are logged, and a null framework is cached until the file changes
                // again.
                framework = XmlTools.LoadObject<EmbeddedFrameworkPackage>(file, new Type[0]).Frameworks.FirstOrDefault();
            }
            catch (Exception ex)
            {
                Logger.Logger4.LogException(ex, "failed to load " + file);
            }
            frameworkCache[file] = new FrameworkCacheEntry { Framework = framework, LastModified = File.GetLastWriteTime(file) };
            return framework;
        }

        /// <summary>
        /// One cached load result and the file's last write time when it was stored.
        /// </summary>
        private class FrameworkCacheEntry
        {
            public EmbeddedFramework Framework;
            public DateTime LastModified;
        }
    }
}
