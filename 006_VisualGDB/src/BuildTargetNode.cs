/*
 * Represents one build configuration as a project-tree node with a chip icon. Its children, browse
 * properties and commands all come from that configuration. When the configuration carries mbed
 * settings, the node gets one settings child. Its command handler sends platform selection to the
 * host's library manager. Its browse object exposes the two source-grouping switches, and changing
 * either one refreshes the project view.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

class BuildTargetNode : ProjectNode
{
	/// <summary>
	/// Reads the node's underlying object as an xg. The cast throws if the node was built with
	/// anything else.
	/// </summary>
	xg Configuration { get => (xg)h; }
	/// <summary>
	/// Null when the configuration or its f link is missing, or when the value is not a u12. Any of
	/// these disables the mbed child.
	/// </summary>
	u12 MbedSettings { get => Configuration?.f?.h as u12; }

	public BuildTargetNode(ProjectHost host, xg configuration) : base(host, configuration, true, false)
	{
		m_2 = true;

		((ListItemBase<ProjectSettings, Images.ImageIndex, ProjectItem>)this).l_2 = Images.ImageIndex.Chip;

		// Installs the handler that catches ProjectDisplayMode.e before the base factory sees it.
		y = new BuildTargetCommandHandler(host, configuration);
	}

	public override ItemLocation Identifier { get => new ItemLocation(u.h3); }

	public override bool CanExecute(object obj)
	{
		if (false == base.CanExecute(obj))
			return false;
		return true;
	}

	protected override BuildRequest3[] CreateChildren()
	{
		// Yields zero or one child: an empty array without mbed settings, otherwise a single gx2
		// built from the configuration's d and the settings.
		return new BuildRequest3[] { MbedSettings == null ? null : new gx2(Configuration.d, MbedSettings) }.WhereNotNull().ToArray();
	}

	protected override object CreateBrowseObject()
	{
		return new BuildTargetBrowseObject((ProjectHost)u, this);
	}

	protected override void AddProperties(List<ProjectItem2> properties)
	{
		base.AddProperties(properties);
	}

	private class BuildTargetCommandHandler : ProjectNode.ProjectNodeFactory
	{
		private readonly ProjectHost _Host;

		public BuildTargetCommandHandler(ProjectHost host, ProjectItem configuration) : base(host, configuration, default(ProjectDisplayMode?))
		{
			_Host = host;
		}

		public override bool? CanExecute(object command)
		{
			// Claims ProjectDisplayMode.e unconditionally; all other commands fall back to the
			// base factory.
			if (command is ProjectDisplayMode mode && mode == ProjectDisplayMode.e)
				return true;
			return base.CanExecute(command);
		}

		public override void Execute(EventSender sender, object command)
		{
			if (command is ProjectDisplayMode mode && mode == ProjectDisplayMode.e)
			{
				// Opens the platform-selection flow on the host's mbed library manager and stops
				// base handling of this command.
				_Host.o.SelectPlatforms();
				return;
			}
			base.Execute(sender, command);
		}
	}

	private class BuildTargetBrowseObject : ProjectNode.BrowseObject
	{
		private readonly ProjectHost _Host;

		public BuildTargetBrowseObject(ProjectHost host, ProjectNode node) : base(host, node)
		{
			_Host = host;
		}

		public string ConfigurationName { get => ((BuildTargetNode)_Item).Configuration?.c?.c; }

		/// <summary>
		/// Both setters return early on an unchanged value, so n1_4 runs only on a real change.
		/// </summary>
		public bool GroupByPaths { get => _Project.j.GroupSourcesByPaths; set { if (_Project.j.GroupSourcesByPaths == value) return; _Project.j.GroupSourcesByPaths = value; _Project.n1_4(); } }
		public bool GroupByTypes { get => _Project.j.GroupSourcesByTypes; set { if (_Project.j.GroupSourcesByTypes == value) return; _Project.j.GroupSourcesByTypes = value; _Project.n1_4(); } }
	}
}
