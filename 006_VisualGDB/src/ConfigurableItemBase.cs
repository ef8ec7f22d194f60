/*
 * Base class for CMake target nodes whose target is hosted by a configuration; it adds handling
 * for inactive items and for configuration files. FilterSourceFiles removes from the source list
 * the configuration's own files, the FileConfiguration2 file and the test framework's dummy
 * source. AddExtraItems shows those files as dedicated nodes instead, or empties the extras for an
 * inactive item. MatchesSource and the command handler both read IsInactive, so labels and menu
 * state follow the same rule.
 */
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
	/// Added to the names of inactive items, the same suffix the BSP node shows.
	/// </summary>
	internal const string InactiveSuffix = " (inactive)";

	/// <summary>
	/// True only when the target's host is a ConfigurationBase whose IsEnabled is true. A null
	/// target or any other host gives false.
	/// </summary>
	protected bool IsInactive { get { return this.Target2?.Host is ProjectConfigurations.ConfigurationBase config && config.IsEnabled; } }

	protected override void FilterSourceFiles(ref SourceNodeBase<ProjectBase, ProjectHost.ImageIndex, ProjectModel.BuildTarget>.FileNode[] files)
	{
		base.FilterSourceFiles(ref files);

		if (files != null && this.Target2.Host is ProjectConfigurations.ConfigurationBase config && config.ConfigFiles != null)
		{
			// Configuration files are matched after NormalizePath and ignoring case, so two paths
			// whose normalized forms differ only in letter case count as the same file. Nodes
			// without a path are dropped as well.
			var hide = config.ConfigFiles.Select(file => PathUtils.NormalizePath(file.FullPath)).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
			files = files.ArrayWhere(node => node.FullPath != null && !hide.Contains(PathUtils.NormalizePath(node.FullPath)));
		}

		if (this.Target2.Host is ProjectConfigurations.FileConfiguration2 fileConfig && fileConfig.FileName != null)
		{
			files = files.ArrayWhere(node => node.FullPath != null && !PathUtils.ArePathsEqual(node.FullPath, fileConfig.FileName));
		}

		// Transform maps the placeholder name to a path, and the file at that path is hidden. With
		// no test framework, or a null result, nothing is removed.
		var print = Project.TestFramework?.Transform("DUMMY_SOURCE_FILE");
		if (print != null)
		{
			files = files.ArrayWhere(node => !PathUtils.ArePathsEqual(node.FullPath, print));
		}
	}

	protected override void AddExtraItems(ref System.Collections.Generic.IEnumerable<BuildRequest3> items)
	{
		base.AddExtraItems(ref items);

		if (IsInactive)
		{
			// For an inactive item, every extra the base added is discarded and no
			// ConfigurationNode is added.
			items = new BuildRequest3[] { };
		}
		else if (this.Target2.Host is ProjectConfigurations.ConfigurationBase config && config.ConfigFiles != null)
		{
			items = items.AppendSlow(new ConfigurationNode(this.Target2, config.ConfigFiles));
		}

		// This runs even for an inactive item, so a FileConfiguration2 host always gets its
		// SubsystemNode.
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

		// Appends the InactiveSuffix to names of inactive items.
		if (ShortName != null && IsInactive)
			ShortName += InactiveSuffix;

		return true;
	}

	protected override CMakeTargetItem.TargetCommands Validate2()
	{
		// Subclasses override this to return their own handler derived from BaseCommandHandler.
		return new BaseCommandHandler(this);
	}

	protected class BaseCommandHandler : CMakeTargetItem.TargetCommands
	{
		private readonly ConfigurableItemBase item;

		public BaseCommandHandler(ConfigurableItemBase item) : base(item)
		{
			this.item = item;
		}

		/// <summary>
		/// Casts the base project; the model calls below need an embedded CMake project.
		/// </summary>
		EmbeddedCMakeProject CMakeProject { get { return (EmbeddedCMakeProject)project; } }

		/// <summary>
		/// EnableForPlatform is offered only for inactive items. DisableForPlatform, EmbedTargetOutput
		/// and SetLinkerScript are offered only for active ones.
		/// </summary>
		public override bool? CanHandleCommand(object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.EnableForPlatform:
						return this.item.IsInactive;
					case CommandId.DisableForPlatform:
					case CommandId.EmbedTargetOutput:
					case CommandId.SetLinkerScript:
						return !this.item.IsInactive;
				}
			}

			// The state of every other command is decided by the base.
			return base.CanHandleCommand(command);
		}

		public override void HandleCommand(CommandContext context, object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.EnableForPlatform:
						// EnableForPlatform and DisableForPlatform call SetPlatformExcluded with
						// true and false respectively, and both return immediately.
						// EmbedTargetOutput and SetLinkerScript instead break, so they also fall through to the
						// base handler.
						this.CMakeProject.Model.SetPlatformExcluded(this.target, true, null);
						return;
					case CommandId.DisableForPlatform:
						this.CMakeProject.Model.SetPlatformExcluded(this.target, false, null);
						return;
					case CommandId.EmbedTargetOutput:
						this.CMakeProject.Model.EmbedTargetOutput(this.target);
						break;
					case CommandId.SetLinkerScript:
						this.CMakeProject.Model.SetLinkerScript(this.target);
						break;
					default:
						break;
				}
			}

			base.HandleCommand(context, command);
		}
	}
}
