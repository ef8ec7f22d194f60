using MeldeTia.Tools;
using System;
using System.Linq;

partial class ConfigurableItemBase : CMakeTargetItem
{
	public ConfigurableItemBase(ProjectBase defaults, ProjectModel.BuildTarget target, bool isGroup = false)
		: base(defaults, target, isGroup)
	{
	}

	/// <summary>
	/// True only when the host is a ConfigurationBase with IsEnabled set; the property-page labels
	/// treat this state as inactive.
	/// </summary>
	protected bool IsInactive { get { return this.Target2?.Host is ProjectConfigurations.ConfigurationBase config && config.IsEnabled; } }

	/// <summary>
	/// Hides the configuration's own config files, the file named by a FileConfiguration2, and the
	/// path recorded under "DUMMY_SOURCE_FILE", in that order.
	/// </summary>
	protected override void FilterSourceFiles(ref SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode[] files)
	{
		base.FilterSourceFiles(ref files);

		if (files != null && this.Target2.Host is ProjectConfigurations.ConfigurationBase config && config.ConfigFiles != null)
		{
			// Paths are normalised through PathUtils.q and compared without regard to case, so
			// differences in casing or form still match.
			var hide = config.ConfigFiles.Select(file => PathUtils.NormalizePath(file.FullPath)).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
			// Nodes without a FullPath are dropped here as well.
			files = files.ArrayWhere(node => node.FullPath != null && !hide.Contains(PathUtils.NormalizePath(node.FullPath)));
		}

		if (this.Target2.Host is ProjectConfigurations.FileConfiguration2 fileConfig && fileConfig.FileName != null)
		{
			// This runs even when the earlier filter was skipped. If files is null at this point
			// it is passed to ArrayWhere unchanged.
			files = files.ArrayWhere(node => node.FullPath != null && !PathUtils.ArePathsEqual(node.FullPath, fileConfig.FileName));
		}

		var print = Project.TestFramework?.Transform("DUMMY_SOURCE_FILE");
		if (print != null)
		{
			files = files.ArrayWhere(node => !PathUtils.ArePathsEqual(node.FullPath, print));
		}
	}

	/// <summary>
	/// An inactive item shows no extra children at all. An active item gets a ConfigurationNode
	/// when config files exist. A SubsystemNode is appended in both cases.
	/// </summary>
	protected override void AddExtraItems(ref System.Collections.Generic.IEnumerable<BuildRequest3> items)
	{
		base.AddExtraItems(ref items);

		if (IsInactive)
		{
			items = new BuildRequest3[] { };
		}
		else if (this.Target2.Host is ProjectConfigurations.ConfigurationBase config && config.ConfigFiles != null)
		{
			items = items.AppendSlow(new ConfigurationNode(this.Target2, config.ConfigFiles));
		}

		if (this.Target2.Host is ProjectConfigurations.FileConfiguration2 fileConfig)
		{
			items = items.AppendSlow(new SubsystemNode(this.Target2, this.Target2, fileConfig));
		}
	}

	public override bool MatchesSource(object source)
	{
		if (!base.MatchesSource(source))
		{
			return false;
		}

		// Appends the d suffix to names of inactive items.
		if (ShortName != null && IsInactive)
			ShortName += d;

		return true;
	}

	protected override CMakeTargetItem.TargetCommands Validate2()
	{
		return new BaseCommandHandler(this);
	}

	protected class BaseCommandHandler : CMakeTargetItem.TargetCommands
	{
		private readonly ConfigurableItemBase item;

		public BaseCommandHandler(ConfigurableItemBase item) : base(item)
		{
			this.item = item;
		}

		EmbeddedCMakeProject CMakeProject { get { return (EmbeddedCMakeProject)project; } }

		/// <summary>
		/// x1 is offered only for inactive items. n, m2 and h2 are offered only for active ones.
		/// </summary>
		public override bool? CanHandleCommand(object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.x1:
						return this.item.IsInactive;
					case CommandId.n:
					case CommandId.m2:
					case CommandId.h2:
						return !this.item.IsInactive;
				}
			}

			return base.CanHandleCommand(command);
		}

		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.x1:
						// x1 and n call b1 with true and false respectively, and both return
						// immediately. m2 and h2 instead break, so they also fall through to the
						// base handler.
						this.CMakeProject.Model.b1(this.d, true, null);
						return;
					case CommandId.n:
						this.CMakeProject.Model.b1(this.d, false, null);
						return;
					case CommandId.m2:
						this.CMakeProject.Model.v1(this.d);
						break;
					case CommandId.h2:
						this.CMakeProject.Model.d1(this.d);
						break;
					default:
						break;
				}
			}

			base.HandleCommand(context, command);
		}
	}
}
