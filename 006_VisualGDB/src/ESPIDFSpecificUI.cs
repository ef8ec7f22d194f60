/*
 * Splits a CMake code model of an ESP-IDF project into a main executable, a main component,
 * ESP-IDF components, custom components and extra targets, and shows them under an
 * EspIdfTargetNode root with EspIdfComponentGroupNode groups. CacheProjectInfo fills CachedInfo
 * with the build directory and IDF path. SelectTargetContext reads the IDF path to sort
 * components, and ConfigureDebugInfo reads the build directory. Build and debug info gain
 * ESP-specific data: ESPPORT and ESPBAUD from the settings, and esptool variables plus a "flash"
 * make command from flasher_args.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalmeZa.Commands;
using VisualGDB;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;
using static MeldeTia.Tools.DataExtensions;
using CMakeCodeModel = CMakeServerClient.Message.Reply.CodeModel;
using MeldeTia.Tools;
using BSPEngine;
using BuildTarget = BuildRequest3;
using CMakeIcons = ProjectHost;

/// <summary>
/// Groups the components or the extra targets of an ESP-IDF project (the CMake-server version of
/// the tree; ComponentGroupNode is the same group for the CMake-engine project)
/// </summary>
internal class EspIdfComponentGroupNode : CodeModelGroup<ExecutableTarget>
{
	/// <summary>
	/// OtherTarget groups get gear folder icons and all other groups get package folder icons.
	/// </summary>
	public EspIdfComponentGroupNode(EspIdfProject project, ExecutableTarget target)
		: base(project,
			target.Name,
			target.Type == TargetType.OtherTarget ? CMakeIcons.ImageIndex.Folder_Gear_Closed : CMakeIcons.ImageIndex.Folder_Package_Closed,
			target.Type == TargetType.OtherTarget ? CMakeIcons.ImageIndex.Folder_Gear_Open : CMakeIcons.ImageIndex.Folder_Package_Open,
			target)
	{
		// The node's path is the target's UniqueID, not a file on disk.
		ItemPath = new FilePath(target.UniqueID);
		Context = new ComponentGroupActions(this);
	}

	protected override string GetName(ExecutableTarget target)
	{
		// The label depends only on the type: "Targets" for OtherTarget and "Components" for every
		// other type.
		return (target.Type == TargetType.OtherTarget) ? "Targets" : "Components";
	}

	protected override IEnumerable<BuildTarget> LoadChildren(ExecutableTarget target)
	{
		// ExtraExecutables come first, wrapped as UtilityTarget, with null treated as empty.
		// ExtraTargets follow, minus those with a pending removal.
		return target.ExtraExecutables.EnsureNotNull().Select(x => (BuildTarget)new UtilityTarget(x))
			.Concat(target.ExtraTargets.Where(IsShown).Cast<BuildTarget>());
	}

	public override bool MatchesSource(object context)
	{
		return base.MatchesSource(context);
	}

	/// <summary>The ESP-IDF project the group belongs to.</summary>
	EspIdfProject _prj => (EspIdfProject)Project;

	private bool IsShown(CMakeCodeModel.Target target)
	{
		// A target is hidden only when its pending changes say Removed; a target with no pending
		// changes (null) stays visible.
		return _prj.CodeModelProxy.GetPendingChanges(target)?.Removed != true;
	}

	/// <summary>
	/// Context-menu handler for a group; it only reacts to the two project-selection commands.
	/// </summary>
	private class ComponentGroupActions : CommandHandlerBase
	{
		public ComponentGroupActions(EspIdfComponentGroupNode owner)
		{
			_owner = owner;
		}

		public object Kind => ItemCommand.ComponentGroupCommands;

		public void HandleCommand(CommandContext context, object cmdId)
		{
			if (cmdId is ContextCommandID)
			{
				var id = (ContextCommandID)cmdId;
				// Both commands add a component, passing true only for SetAsStartupProject.
				// Nothing happens if the proxy is not a CMakeComponentManager.
				if (id == ContextCommandID.SetAsStartupProject || id == ContextCommandID.SetAsDefaultProject)
					(_owner._prj.CodeModelProxy as CMakeComponentManager)?.AddComponent(id == ContextCommandID.SetAsStartupProject);
			}
		}

		public bool? QueryCommandState(object cmdID)
		{
			if (cmdID is ContextCommandID)
			{
				var id = (ContextCommandID)cmdID;
				if (id == ContextCommandID.SetAsStartupProject || id == ContextCommandID.SetAsDefaultProject)
				{
					// These commands are enabled only on CustomComponent groups. Any other command
					// returns null.
					if (_owner.Underlying.Type == TargetType.CustomComponent)
						return true;
					else
						return false;
				}
			}
			return null;
		}

		EspIdfComponentGroupNode _owner;
	}
}

internal partial class EspIdfProject : CMakeProject, IGDBPathRetriever
{
	/// <summary>
	/// Source of the COM port and baud rate passed to builds as ESPPORT and ESPBAUD.
	/// </summary>
	readonly CMakeBuildSubsystemSettings.ESPIDFSettings _ESPIDFExtension;

	public EspIdfProject(CMakeIcons ui, VisualGDBProjectSettings2 settings, CMakeBuildSubsystemSettings.ESPIDFSettings c)
		: base(ui, settings)
	{
		this._ESPIDFExtension = c;
		ProjectFeatures = new TargetNodeFactory();
		NodeFilterEnabled = true;
	}

	protected override CMakeSubsystemBase CreateCodeModelAnalyzer()
	{
		return new CMakeComponentManager(this);
	}

	public static ESPIDFProjectDescription ReadProjectDescription(string binaryFolder)
	{
		string path = Path.Combine(binaryFolder, "project_description.json");
		if (!File.Exists(path))
			throw new Exception($"{path} doesn't exist.");
		// Throws if project_description.json is missing from the binary folder. The text goes
		// through NormalizeXML before JSON deserialization.
		return (ESPIDFProjectDescription)JsonTools.Deserialize(typeof(ESPIDFProjectDescription), XmlTools.NormalizeXML(File.ReadAllText(path)));
	}

	protected override void ConfigureDebugInfo(VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging debuggingInfo, CMakeBuildConfiguration privateThread, PipelineTargetItem target)
	{
		base.ConfigureDebugInfo(debuggingInfo, privateThread, target);

		// Any failure below is logged and swallowed, so debugging keeps the base info but gets no
		// ESP-specific variables.
		try
		{
			var buildDir = CachedInfo?.BuildDirectory;
			if (buildDir == null)
				throw new Exception("Unable to determine CMake build directory");

			var flasherArgsPath = Path.Combine(buildDir, "flasher_args.json");
			if (!File.Exists(flasherArgsPath))
				throw new Exception($@"Missing {flasherArgsPath}");
			var flasherArgs = (ESPIDFFlasherArgs)JsonTools.Deserialize(typeof(ESPIDFFlasherArgs), XmlTools.NormalizeXML(File.ReadAllText(flasherArgsPath)));
			// Each flash_files entry becomes its key followed by its file joined to the build
			// directory (with backslashes made forward slashes). Empty values add only the key,
			// and write_flash_args are appended last. For example, {"0x1000": "bootloader.bin"}
			// with build directory C:\b yields "0x1000" and a path under "C:/b".
			var flashArgs = string.Join(" ", flasherArgs.flash_files.EnsureNotNull().SelectMany(h => new[] { h.Key, string.IsNullOrEmpty(h.Value) ? "" : PathHelper.Combine(buildDir.Replace('\\', '/'), h.Value) }).Where(g => g != "").
											Concat(flasherArgs.write_flash_args.EnsureNotNull()).ToArray());
			var variables = EsptoolCommand.Parse(flashArgs, "");
			var subsystem = ActiveContext?.GetBuildSubsystemAs<CMakeBuildSubsystem>(false);
			if (subsystem == null)
				throw new Exception("Failed to locate CMake build subsystem");
			// The "flash" argument, working directory and environment are set on a clone of the
			// subsystem's make command template.
			var makeCmd = subsystem.Settings.MakeCommandTemplate.Clone();
			makeCmd.AppendArguments("flash");
			makeCmd.WorkingDirectory = buildDir;
			makeCmd.Environment = ActiveContext?.Toolchain2?.ComputedToolchain?.Environment;
			makeCmd = ActiveContext.CommandTransformer.ConfigureCommandLineAction(makeCmd, true);
			// A null ActiveContext throws here and ends up in the catch, leaving
			// AdditionalEmbeddedVariables unset.
			debuggingInfo.AdditionalEmbeddedVariables = variables.BuildSysVars(ActiveContext ?? throw new Exception("Project context not set for ESP-IDF project"), makeCmd, true);
		}
		catch (Exception ex)
		{
			Diagnostics2.Instance.LogException(ex, "Failed to query ESP-IDF-specific CMake info");
		}
	}

	protected override void PopulateProjectInfo(VisualGDB.Backend.Subsystems.IDELevelProjectInfoForBuilding buildInfo, CMakeBuildConfiguration privateThread)
	{
		base.PopulateProjectInfo(buildInfo, privateThread);
		if (buildInfo.CMakeInfo != null)
		{
			buildInfo.CMakeInfo.ShowMemoryUsageOutput = true;
			// Only non-empty settings are exported. With an empty COM port and baud 115200, only
			// ESPBAUD is set.
			buildInfo.CMakeInfo.ExtraBuildEnvironment = new ModifiedEnvirionment()
			{
				Records = new[] { new ModifiedEnvirionment.Record("ESPPORT", _ESPIDFExtension.COMPort),
				new ModifiedEnvirionment.Record("ESPBAUD", _ESPIDFExtension.BaudRate) }.Where(x => !string.IsNullOrEmpty(x.Value)).ToList()
			};
		}
	}

	protected override void CacheProjectInfo(ProjectContext4 context, BuildPaths preset, BuildMode mode)
	{
		base.CacheProjectInfo(context, preset, mode);
		try
		{
			// IDF_PATH comes from the preset's environment and is made absolute, so
			// SelectTargetContext can prefix-compare component source directories against it.
			var PathToIDFFolder = preset.EnvironmentVariables?.FirstOrDefault(f => f.Name == "IDF_PATH")?.Value;
			if (PathToIDFFolder != null)
				PathToIDFFolder = Path.GetFullPath(PathToIDFFolder);
			// CachedInfo is replaced as a whole. If anything above throws, the previous value
			// stays.
			CachedInfo = new CachedProjectInfo
			{
				BuildDirectory = preset.BuildDirectory,
				ConfigurePreset = preset.ConfigurePreset,
				IdfPath = PathToIDFFolder
			};
		}
		catch (Exception ex)
		{
			Diagnostics2.Instance.LogException(ex, "failed to save cached ESP-IDF CMake project info");
		}
	}

	public CachedProjectInfo CachedInfo { get; private set; }

	public EspIdfTargetInfo CurrentModel { get; private set; }

	protected override PipelineTargetItem SelectTargetContext(CMakeCodeModel model, bool quick, CMakeSubsystemBase.ProjectState state)
	{
		try
		{
			var info = new EspIdfTargetInfo();
			var idfPath = CachedInfo?.IdfPath;
			// The first EXECUTABLE target is the main target. If there is none, the exception
			// sends control to the base fallback below.
			info.MainTarget = (model.AllTargets.FirstOrDefault(f => f.type == "EXECUTABLE") ??
				throw new Exception("Failed to locate the primary target of the ESP-IDF project"));
			// Pending component edits come from a ComponentState; any other state clears the
			// model.
			if (state is ComponentState)
				info.CustomComponents.Model = (state as ComponentState).Model;
			else
				info.CustomComponents.Model = null;
			foreach (var target in model.AllTargets)
			{
				if (target != info.MainTarget)
				{
					// Static libraries under the IDF path are ESP-IDF components. The first "main"
					// or "idf_component_main" becomes the main component, and later ones are
					// custom. Any other static library is custom, and non-library targets go to
					// ExtraTargets.
					if (target.type == "STATIC_LIBRARY")
					{
						bool isInIdfFolder;
						try
						{
							var dir = target.sourceDirectory;
							if (dir != null)
								dir = Path.GetFullPath(dir);

							// The prefix match ignores case. A null source directory or IDF path
							// throws here, and the catch counts the target as outside the IDF
							// folder.
							isInIdfFolder = dir.StartsWith(idfPath, StringComparison.InvariantCultureIgnoreCase);
						}
						catch (Exception ex)
						{
							Diagnostics2.Instance.LogException(ex, $"failed to determine target type for {target.FullPath}");
							isInIdfFolder = false;
						}

						if (isInIdfFolder)
							info.IdfComponents.AddUnique(target);
						else if (target.name == "main" || target.name == "idf_component_main")
						{
							if (info.MainComponent == null)
								info.MainComponent = target;
							else
								info.CustomComponents.AddUnique(target);
						}
						else
							info.CustomComponents.AddUnique(target);
					}
					else
						info.ExtraTargets.AddUnique(target);
				}
			}
			// Without a named main component, the first custom component is promoted. For example,
			// custom [a, b] becomes main a with custom [b]. With no custom components, the
			// exception falls back to the base model.
			if (info.MainComponent == null)
			{
				if (info.CustomComponents.Items.Count > 0)
				{
					info.MainComponent = info.CustomComponents.Items[0];
					info.CustomComponents.Items.RemoveAt(0);
				}
				else
					throw new Exception("Could not find any components outside the ESP-IDF folder");
			}
			// The existing root node is kept when it accepts the new info; otherwise a new
			// EspIdfTargetNode replaces it.
			if ((RootNode as EspIdfTargetNode)?.TrySetTarget(info) != true)
				RootNode = new EspIdfTargetNode(this, info);

			CurrentModel = info;
			(RootNode as EspIdfTargetNode)?.SetHighlighted(quick);
			return (EspIdfTargetNode)RootNode;
		}
		catch (Exception ex)
		{
			Diagnostics2.Instance.LogException(ex, "Failed to build ESP-IDF-specific CMake target model");
			// On any failure the project shows the generic CMake target tree instead of the
			// ESP-IDF layout.
			return base.SelectTargetContext(model, quick, state);
		}
	}

	public string ToGdbSourcePath(string path)
	{
		return ActiveContext.DirectoryMapping.LocalSourcePathToGDBSourcePath(path, ActiveContext.CommandTransformer, false);
	}

	public bool? ShouldEnable(ItemCommand cmd, PipelineTargetItem node)
	{
		switch (cmd)
		{
			case ItemCommand.ESPIDF_Flash:
				// Flashing is offered only from the project level, where no node is given.
				return node == null;
			case ItemCommand.ESPIDF_EditConfig:
				return true;
			case ItemCommand.ESPIDF_OpenCMakeLists:
				return true;
			default:
				return false;
		}
	}

	public void HandleAction(ItemCommand cmd, PipelineTargetItem node)
	{
		switch (cmd)
		{
			case ItemCommand.ESPIDF_EditConfig:
				var espSubsystem = ActiveContext?.GetBackendAs<EspIdfProjectSubsystem>();
				if (espSubsystem == null)
					throw new Exception("Failed to locate ESP-IDF project subsystem");
				var cmakeSubsystem = ActiveContext?.GetBuildSubsystemAs<CMakeBuildSubsystem>(false);
				if (cmakeSubsystem == null)
					throw new Exception("Failed to locate CMake build subsystem");
				var espSettings = cmakeSubsystem.Settings.ProjectModeSettings?.ESPIDFExtension;
				if (espSettings == null)
					throw new Exception("Failed to load ESP-IDF CMake settings extension");
				// Opens a shell for sdkconfig in the translated binary directory of the CMake
				// settings.
				var editor = espSubsystem.CreateBuildInfo(ActiveContext, espSettings.IDFCheckout, "sdkconfig",
					ActiveContext.CommandTransformer.TranslatePath(cmakeSubsystem.Settings.BinaryDirectory), false, "");
				editor.LaunchShell(null);
				return;
			case ItemCommand.ESPIDF_Flash:
				FlashTarget(true);
				return;
			case ItemCommand.ESPIDF_OpenCMakeLists:
				// Uses the clicked node's target, or else the main component. If both are null,
				// the path reduces to "/CMakeLists.txt".
				var target = node?.Target ?? CurrentModel?.MainComponent;
				FileLoader?.Select(GetFilePath(target?.sourceDirectory + "/CMakeLists.txt").ToLocation(), false);
				return;
		}
	}

	public override string GetTargetName(CMakeCodeModel.Target target, string relativePath, bool resolve)
	{
		// The main executable is reported under the main component's name, so a model without a
		// main component throws.
		if (target == CurrentModel?.MainTarget)
			target = CurrentModel.MainComponent ?? throw new Exception("Could not find main component for ESP-IDF project.");
		return base.GetTargetName(target, relativePath, resolve);
	}

	public void Reconfigure()
	{
		FileLoader?.Filter(null);
		// The file filter is always cleared. A reload starts only if no refresh is already
		// running, which avoids overlapping reloads.
		if (!CodeModelProxy.IsRefreshing)
		{
			CodeModelProxy.OnRefreshStarted();
			Reload(false, false, 0);
		}
	}

	public void FlashTarget(bool? updateSettings)
	{
		CMakeCodeModel model = CodeModelCache.CodeModel;
		// Uses the cached code model and throws if there is no model or it has no target named
		// "flash".
		CMakeCodeModel.Target flashTarget = model == null ? null : model.AllTargets?.FirstOrDefault(f => f.name == "flash");
		if (flashTarget == null)
			throw new Exception("Failed to locate the 'flash' target");
		RaiseBuildEvent(flashTarget, VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, true);
	}

	public override PipelineTargetItem[] Targets
	{
		get
		{
			var targets = base.Targets;
			// Each EspIdfTargetNode is replaced in place by its PrimaryItem in the array returned
			// by base.Targets.
			for (int i = 0; i < targets.Length; i++)
			{
				if (targets[i] is EspIdfTargetNode node)
					targets[i] = node.PrimaryItem;
			}
			return targets;
		}
	}

	public class ESPIDFProjectDescription
	{
	}

	/// <summary>
	/// Filled by CacheProjectInfo; IdfPath is absolute or null.
	/// </summary>
	public class CachedProjectInfo
	{
		public string BuildDirectory;
		public string IdfPath;
		public string ConfigurePreset;
	}
}
