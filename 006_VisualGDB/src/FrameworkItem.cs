/*
 * Shows a framework, BSP core, test framework or STM32CubeMX configuration used by a CMake target
 * as a group node. MatchesSource caches the target's EmbeddedConfiguration and builds the label
 * from its kind. The cached configuration then drives the Is* properties, the reference filtering
 * in AddExtraItems, and which commands FrameworkCommandHandler offers and passes to the project
 * model. A refresh is refused when the new target's toolchain name differs from the cached one, so
 * one node stays tied to one toolchain.
 */
using System.Linq;

class FrameworkItem : ConfigurableItemBase
{
	/// <summary>
	/// Set on each MatchesSource that passes the toolchain check. It is null before the first call,
	/// or when the host is not an EmbeddedConfiguration.
	/// </summary>
	private ProjectConfigurations.EmbeddedConfiguration configuration;

	/// <summary>
	/// Follows the configuration's owner target to its host and returns that host's LoadedBsp. The
	/// result is null if any link is missing or the host is not a LoadedConfiguration.
	/// </summary>
	public BSPEngine.LoadedBSP IsExecutable { get => ((this.configuration as ProjectConfigurations.ConfigurationBase)?.ConfigOwner?.Host as ProjectConfigurations.LoadedConfiguration)?.LoadedBsp; }
	public bool IsBspPackage { get { return this.configuration is ProjectConfigurations.LoadedConfiguration; } }
	public bool IsTestFramework { get { return this.configuration is ProjectConfigurations.TestConfiguration; } }
	public bool IsStandaloneBsp { get { return this.configuration is ProjectConfigurations.LoadedConfiguration loaded && loaded.HasBspPath; } }

	protected EmbeddedCMakeProject Host
	{
		get { return (EmbeddedCMakeProject)Project; }
	}

	public FrameworkItem(EmbeddedCMakeProject project, ProjectModel.BuildTarget target) : base(project, target, true)
	{
		MatchesSource(target);
	}

	protected override CMakeTargetItem.TargetCommands Validate2()
	{
		return new FrameworkCommandHandler(this);
	}

	protected override bool ShouldUnwrapSingleGroup { get { return true; } }

	public override bool MatchesSource(object source)
	{
		// On the first call configuration is still null, so any source passes this check.
		if (this.configuration != null && (((source as ProjectModel.BuildTarget)?.Host as ProjectConfigurations.EmbeddedConfiguration)?.ToolchainName != this.configuration?.ToolchainName))
		{
			return false;
		}

		this.configuration = (((source as ProjectModel.BuildTarget)?.Host) as ProjectConfigurations.EmbeddedConfiguration);

		if (!base.MatchesSource(source))
		{
			return false;
		}

		// The label set by the base, including any inactive suffix it appended, is replaced here.
		// A ManagedConfiguration gets its fixed label and icon with no inactive suffix.
		if (this.Target2.Host is ProjectConfigurations.ManagedConfiguration)
		{
			this.Metadata = ProjectHost.ImageIndex.STM32CubeMX;
			this.ShortName = "STM32CubeMX Files";
		}
		else
		{
			if (this.IsBspPackage)
				this.ShortName = "Core";
			else if (this.configuration is ProjectConfigurations.TestConfiguration test)
				this.ShortName = test.TestFramework?.Name ?? "Test Framework";
			else
				this.ShortName = this.configuration.FrameworkDefinition?.UserFriendlyName ?? this.configuration.FrameworkPath ?? this.ShortName;

			if (this.IsInactive && this.ShortName != null)
				this.ShortName += ConfigurableItemBase.InactiveSuffix;
			this.Metadata = (this.IsTestFramework ? ProjectHost.ImageIndex.UnitTest : ProjectHost.ImageIndex.Package);
		}
		return true;
	}


	protected override void AddExtraItems(ref System.Collections.Generic.IEnumerable<BuildRequest3> items)
	{
		base.AddExtraItems(ref items);

		if (!IsTestFramework)
		{
			// Only test frameworks keep their reference list among the extra items.
			items = items.Where(item => !(item is ProjectModel.ReferenceList2));
		}
	}

	public override ConfigureResult ResolutionState { get { return ConfigureResult.e; } }

	public override bool Toolchain { get { return false; } }

	/// <summary>
	/// The references to this framework are removed from the target through the model.
	/// </summary>
	public override void ApplyDebugTargetChange(bool deleteFiles)
	{
		this.Host.Model.RemoveFrameworkReferences(this.Target2, this.configuration);
	}

	protected class FrameworkCommandHandler : ConfigurableItemBase.BaseCommandHandler
	{
		private readonly FrameworkItem item;

		public FrameworkCommandHandler(FrameworkItem item) : base(item)
		{
			this.item = item;
		}

		public override bool? CanHandleCommand(object command)
		{
			// Only the listed commands and GoToDeclaration are answered. Everything else returns
			// null without asking the base, so the platform commands of BaseCommandHandler are not
			// offered on this node.
			if(command is CommandId id)
			{
				switch(id)
				{
					case CommandId.ReloadTarget:
						return true;
					case CommandId.ImportStandaloneFramework:
						// ImportStandaloneFramework is offered only for BSP-type frameworks and only with the Admin
						// feature.
						return this.item.configuration.FrameworkType == VisualGDB.Backend.Embedded.CMake.EmbeddedFrameworkType.BSP && FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false);
					case CommandId.CustomizeFramework:
						// Customizing needs a StandaloneConfiguration and the Admin feature.
						return this.item.configuration is ProjectConfigurations.StandaloneConfiguration && FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false);
					case CommandId.EditFrameworkProperties:
						// Editing properties is offered for every configuration except a
						// LoadedConfiguration, so not for the BSP core.
						return !(this.item.configuration is ProjectConfigurations.LoadedConfiguration);
					case CommandId.RegenerateConfiguration:
						return this.item.configuration is ProjectConfigurations.ManagedConfiguration;
					case CommandId.IncludeInBuild:
						// IncludeInBuild and ExcludeFromBuild ask EditManager.IsFileIgnored with false
						// and true respectively.
						return this.project.EditManager.IsFileIgnored(this.target, false, null);
					case CommandId.ExcludeFromBuild:
						return this.project.EditManager.IsFileIgnored(this.target, true, null);
					case CommandId.CopyUnderSourceControl:
						return this.item.configuration is ProjectConfigurations.TestConfiguration;
				}
			}
			else if(command is ResultCode code)
			{
				if(code == ResultCode.GoToDeclaration)
				{
					return true;
				}
			}

			return null;
		}

		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.ImportStandaloneFramework:
						this.item.Host.Model.ImportStandaloneFramework(this.item.Target2, this.item.configuration);
						return;
					case CommandId.CustomizeFramework:
						this.item.Host.Model.CustomizeFramework(this.item.Target2, this.item.configuration);
						return;
					case CommandId.EditFrameworkProperties:
						this.item.Host.Model.EditFrameworkProperties(this.item.Target2, this.item.configuration);
						return;
					case CommandId.RegenerateConfiguration:
						// RegenerateConfiguration and CopyUnderSourceControl use break, so the base
						// handler also sees them. ImportStandaloneFramework, CustomizeFramework and
						// EditFrameworkProperties
						// return without reaching the base.
						this.item.Host.UpdateExternalConfiguration(true, this.item.Target2);
						break;
					case CommandId.CopyUnderSourceControl:
						this.item.Host.Model.CopyBspOrTestFramework(this.item.Target2);
						break;
					default:
						break;
				}
			}

			base.HandleCommand(context, command);
		}
	}
}
