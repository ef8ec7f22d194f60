/// <summary>
/// Shows a target that is referenced as a framework package, labelled with the target name and the
/// framework name. Like FrameworkItem, it caches the target's EmbeddedConfiguration in
/// MatchesSource and refuses a source with a different toolchain name. PackageCommandHandler passes
/// the customize and edit commands for that configuration to the project model.
/// </summary>
class PackageReferenceItem : ConfigurableItemBase
{
	private ProjectConfigurations.EmbeddedConfiguration configuration;

	public BSPEngine.LoadedBSP LoadedPackage { get => ((this.configuration as ProjectConfigurations.ConfigurationBase)?.ConfigOwner?.Host as ProjectConfigurations.LoadedConfiguration)?.LoadedBsp; }

	protected EmbeddedCMakeProject Host
	{
		get { return (EmbeddedCMakeProject)Project; }
	}

	public PackageReferenceItem(EmbeddedCMakeProject project, ProjectModel.BuildTarget target) : base(project, target, true)
	{
		MatchesSource(target);
		// Set after MatchesSource, so it replaces any icon assigned during that call.
		Metadata = ProjectHost.ImageIndex.Package;
	}

	protected override CMakeTargetItem.TargetCommands Validate2()
	{
		return new PackageCommandHandler(this);
	}

	protected override bool ShouldUnwrapSingleGroup { get { return true; } }

	public override bool MatchesSource(object source)
	{
		if (this.configuration != null && (((source as ProjectModel.BuildTarget)?.Host as ProjectConfigurations.EmbeddedConfiguration)?.ToolchainName != this.configuration?.ToolchainName))
		{
			return false;
		}

		this.configuration = (((source as ProjectModel.BuildTarget)?.Host) as ProjectConfigurations.EmbeddedConfiguration);

		if (!base.MatchesSource(source))
		{
			return false;
		}

		// Falls back to the framework path and then to the label the base set, which may already
		// carry the inactive suffix.
		string frameworkName = this.configuration.FrameworkDefinition?.UserFriendlyName ?? configuration.FrameworkPath ?? ShortName;

		string targetName = (source as ProjectModel.BuildTarget)?.Info?.name;
		// For target "core" and friendly name "Drivers" the label is "core (Drivers)". A null
		// target name gives " (Drivers)".
		this.ShortName = targetName + " (" + frameworkName + ")";
		return true;
	}

	public override ConfigureResult ResolutionState { get { return ConfigureResult.e; } }

	public override bool Toolchain { get { return true; } }

	protected class PackageCommandHandler : ConfigurableItemBase.BaseCommandHandler
	{
		private readonly PackageReferenceItem item;

		public PackageCommandHandler(PackageReferenceItem item) : base(item)
		{
			this.item = item;
		}

		/// <summary>
		/// Only ReloadTarget, CustomizeFramework, EditFrameworkProperties and ResultCode.GoToDeclaration are offered. Everything else returns null without
		/// consulting the base.
		/// </summary>
		public override bool? CanHandleCommand(object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.ReloadTarget:
					case CommandId.CustomizeFramework:
					case CommandId.EditFrameworkProperties:
						return true;
					default:
						break;
				}
			}
			else if (command is ResultCode code)
			{
				if (code == ResultCode.GoToDeclaration)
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
					case CommandId.CustomizeFramework:
						this.item.Host.Model.CustomizeFramework(this.item.Target2, this.item.configuration);
						return;
					case CommandId.EditFrameworkProperties:
						this.item.Host.Model.EditFrameworkProperties(this.item.Target2, this.item.configuration);
						return;
					default:
						break;
				}
			}

			// ReloadTarget and every other command reach the base handler.
			base.HandleCommand(context, command);
		}
	}
}
