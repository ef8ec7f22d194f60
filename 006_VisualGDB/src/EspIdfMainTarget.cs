/*
 * Presents the ESP-IDF project's main target as a static library node. It wraps a second
 * StaticLibraryItem for the main component, whose children, together with the sdkconfig files, the
 * partition table and the virtual folders, become this node's extra items. MatchesSource keeps
 * both nodes in step with each new project model. Build, clean, program and stop commands are
 * enabled according to the project's build state, and RegisterId commands go to the subsystem.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal class EspIdfMainTarget : StaticLibraryItem, IEmbeddedTargetDependenciesNode
{
	readonly StaticLibraryItem Components;
	EspIdfCMakeProjectModel ProjectSettings;

	/// <summary>The node of the main component that this target node wraps.</summary>
	public StaticLibraryItem MainComponentNode => Components;

	/// <summary>
	/// A model with no MainTarget throws here, before the base constructor runs. The MatchesSource
	/// call at the end sets ShortName from the target info.
	/// </summary>
	public EspIdfMainTarget(EspIdfCMakeSubsystem VSNode, EspIdfCMakeProjectModel mainTarget) : base(VSNode, mainTarget.MainTarget ?? throw new Exception("Missing main ESP-IDF target"), false)
	{
		Components = new StaticLibraryItem(VSNode, mainTarget.MainComponent, false);
		IsEnabled = true;
		ProjectSettings = mainTarget;
		Metadata = ProjectHost.ImageIndex.Espressif;
		MatchesSource(mainTarget);
	}

	public override bool Toolchain => true;
	public override string Items => Label;

	public override void Rename(string name)
	{
		((IdfComponentManager)Project.EditManager).AddProjectArgument(name);
		ShortName = name;
	}

	/// <summary>
	/// The parent path is the project directory rather than the target's own source location.
	/// </summary>
	public override SourcedPath Parent => new SourcedPath(((ProjectBase)Project).ProjectDirectory);

	protected override void AddCustomPropertyPages(List<TypeBinding> childrenList)
	{
		base.AddCustomPropertyPages(childrenList);

		// RemoveAt is followed by i-- so that the element shifted into slot i is checked as well.
		// Without it, two debug-settings pages in a row would leave the second one in place.
		for (int i = 0; i < childrenList.Count; i++)
			if (childrenList[i].Converter is CMakeTargetItem.TargetDebugSettingsObject)
				childrenList.RemoveAt(i--);

		// The project's own property entries are inserted at index 0, so they come before every
		// page the base class added.
		childrenList.InsertRange(0, Project.GetPropertyEntries());
	}

	public override bool MatchesSource(object newSettings)
	{
		if (!(newSettings is EspIdfCMakeProjectModel newGDBSettings))
			return false;

		// ProjectSettings is stored before the null checks, so AddExtraItems uses the newest
		// sdkconfig paths even when the match fails.
		ProjectSettings = newGDBSettings;

		if (newGDBSettings.MainTarget == null || newGDBSettings.MainComponent == null)
			return false;

		// The main component is matched first. If it fails, the base node keeps its old target.
		if (!Components.MatchesSource(newGDBSettings.MainComponent))
			return false;

		if (!base.MatchesSource(newGDBSettings.MainTarget))
			return false;

		ShortName = PathHelper.MakeSafeVariableName(newGDBSettings.MainTarget.Info.name);

		return true;
	}

	PartitionTableInfo GeneratePartitionTableInfo()
	{
		try
		{
			// Reads the partition table settings from the SDKConfig values. Any failure, including
			// a missing SDKConfig, is logged and turns into null, and AddExtraItems then drops
			// that null.
			var settings = ((EspIdfCMakeSubsystem)Project).ProjectModel;
			var sdkConfig = settings?.SDKConfig ?? throw new Exception("Missing SDKConfig values");
			var partitionInfo = new PartitionTableInfo() { File = sdkConfig.TryGetValue("PARTITION_TABLE_FILENAME")?.StringValue, Offset = (int?)sdkConfig.TryGetValue("PARTITION_TABLE_OFFSET")?.NumericValue };

			// PARTITION_TABLE_SINGLE_APP is checked before PARTITION_TABLE_TWO_OTA. If neither is
			// enabled, the table is Custom.
			if (sdkConfig.TryGetValue("PARTITION_TABLE_SINGLE_APP")?.IsEnabled == true)
				partitionInfo.Type = OtaMode.SingleFactory;
			else if (sdkConfig.TryGetValue("PARTITION_TABLE_TWO_OTA")?.IsEnabled == true)
				partitionInfo.Type = OtaMode.TwoOta;
			else
				partitionInfo.Type = OtaMode.Custom;

			// Relative file names are resolved by mode. For a built-in layout, "x.csv" maps to
			// <EspIDFPath>/components/partition_table/x.csv. For a Custom one, it maps to
			// <ProjectDirectory>/x.csv. Rooted paths and a null File are left as they are.
			if (partitionInfo.File != null && !Path.IsPathRooted(partitionInfo.File))
			{
				if (partitionInfo.Type != OtaMode.Custom)
					partitionInfo.File = PathUtils.CombinePaths(new[] { settings.EspIDFPath, "components", "partition_table", partitionInfo.File });
				else
					partitionInfo.File = Path.Combine(settings.ProjectDirectory, partitionInfo.File);
			}

			return partitionInfo;
		}
		catch (Exception ex)
		{
			Logger.Logger4.LogException(ex, "failed to create partition table object");
			return null;
		}
	}

	protected override void AddExtraItems(ref IEnumerable<BuildRequest3> embeddedNodes)
	{
		base.AddExtraItems(ref embeddedNodes);
		// The order of the extra items is: sdkconfig location and defaults, the main component's
		// children, the partition table, the fragment file, then the virtual folders. This
		// replaces the sequence the base produced, and WhereNotNull removes any missing entries.
		embeddedNodes = new BuildRequest3[] { ProjectSettings.SDKConfigLocation, ProjectSettings.SDKConfigDefaults }
				.Concat(Components.BuildChildren(false))
				.Concat(new BuildRequest3[] { GeneratePartitionTableInfo(), ProjectSettings.FragmentFile })
				.Concat(Project.GetVirtualFolders())
				.WhereNotNull();
	}

	public void SetStatusImage(bool active)
	{
		Metadata = active ? ProjectHost.ImageIndex.Espressif : ProjectHost.ImageIndex.EspressifError;
	}

	protected override CMakeTargetItem.TargetCommands Validate2()
	{
		return new MainTargetActions(this);
	}

	protected class MainTargetActions : StaticLibraryItem.LibraryCommandHandler
	{
		readonly EspIdfMainTarget _Node;

		public MainTargetActions(EspIdfMainTarget node) : base(node)
		{
			_Node = node;
		}

		/// <summary>
		/// StopBuild is enabled only while building, and Clean only while idle. Build and both
		/// program commands are enabled in any state other than building. EditConfiguration is
		/// always enabled.
		/// </summary>
		public override bool? CanHandleCommand(object command)
		{
			if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					case CommandId.StopBuild:
						return project.Status.State == BuildState.Building;
					case CommandId.EditConfiguration:
						return true;
					case CommandId.Clean:
						return project.Status.State == BuildState.Idle;
					case CommandId.Build:
					case CommandId.Program:
					case CommandId.ProgramAndMonitor:
						return project.Status.State != BuildState.Building;
				}
			}
			else if (command is RegisterId)
				return ((EspIdfCMakeSubsystem)_Node.Project).GetCommandState((RegisterId)command, null);

			return base.CanHandleCommand(command);
		}

		public override void HandleCommand(CommandContext invoker, object command)
		{
			if (command is CommandId)
			{
				var id = (CommandId)command;
				switch (id)
				{
					case CommandId.StopBuild:
						project.CancelBuild();
						return;
					case CommandId.Build:
						// Build and Clean raise project events instead of running directly.
						project.RaiseEvent(ProjectBase.ProjectEvent.Build, 0);
						return;
					case CommandId.Clean:
						project.RaiseEvent(ProjectBase.ProjectEvent.Clean, 0);
						return;
					case CommandId.EditConfiguration:
						HostHelpers.DefaultContext.ProjectRegistry?.GetOutputPane(ProjectSettingsKeys.SdkConfig, true)?.Dispose();
						return;
					case CommandId.Program:
					case CommandId.ProgramAndMonitor:
						// Both program commands share one call; the flag is true only for
						// ProgramAndMonitor.
						project.Program(id == CommandId.ProgramAndMonitor, null);
						return;
					case CommandId.AddResourceDirectory:
						// The resource directory is added to the wrapped main component's target,
						// not to the main target.
						project.EditManager.AddResourceDirectory(_Node.Components.Target2);
						return;
				}
			}
			else if (command is RegisterId)
			{
				((EspIdfCMakeSubsystem)_Node.Project).ExecuteCommand((RegisterId)command, null);
				return;
			}

			base.HandleCommand(invoker, command);
		}
	}
}
