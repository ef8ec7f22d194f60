/*
 * Shows the project's source-grouping folder with a chip icon. It has a single build child built
 * from the folder's j7 settings, or none when those settings are absent. Its handler runs
 * ManagePlatforms for one command. Its property page shows the source root path and toggles two
 * grouping options, and it refreshes the project only when a value actually changes.
 */
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Linq;
using BuildTarget = BuildRequest3;

class SourceGroupingNode : ProjectNodeBase
{
	private ProjectFolder Folder => (ProjectFolder)base.a;
	private j7 Settings => Folder?.b?.i as j7;

	public SourceGroupingNode(ProjectContext2 project, ProjectFolder folder) : base(project, folder, true, false)
	{
		t_2 = true;
		x_2 = ProjectHost2.ImageIndex.Chip;
		z_2 = new SourceGroupingHandler(project, folder);
	}

	public override pd DefaultIcon => new pd(bmo.n_4);

	public override bool CanHandle(object a)
	{
		if (!base.CanHandle(a))
			return false;
		return true;
	}

	protected override BuildTarget[] CreateChildItems()
	{
		// The null entry is filtered out, so missing settings give an empty array rather than one
		// holding null.
		return new BuildTarget[] { Settings == null ? null : new hg1(Folder.f, Settings) }.WhereNotNull().ToArray();
	}

	protected override object CreateBrowseObject()
	{
		return new SourceGroupingProperties((ProjectContext2)bmo, this);
	}

	protected override void AddSubItems(List<el2> a)
	{
		base.AddSubItems(a);
	}

	private class SourceGroupingHandler : ProjectNodeBase.NodeHandlerBase
	{
		readonly ProjectContext2 _Project;

		public SourceGroupingHandler(ProjectContext2 project, ProjectItem item) : base(project, item, null)
		{
			_Project = project;
		}

		public override bool? QueryStatus(object command)
		{
			if (command is CommandId id && id == CommandId.d)
				return true;
			return base.QueryStatus(command);
		}

		public override void Execute(EventSender context, object command)
		{
			if (command is CommandId id && id == CommandId.d)
			{
				_Project.g.ManagePlatforms();
				return;
			}
			base.Execute(context, command);
		}
	}

	private class SourceGroupingProperties : ProjectNodeBase.BrowseObject
	{
		readonly ProjectContext2 _Context;

		public SourceGroupingProperties(ProjectContext2 project, ProjectNodeBase node) : base(project, node)
		{
			_Context = project;
		}

		/// <summary>
		/// Null when the folder or its h is missing.
		/// </summary>
		public string SourceRootPath => ((SourceGroupingNode)_Item).Folder?.h?.e;

		public bool GroupByPaths
		{
			get
			{
				return _Project.i.GroupSourcesByPaths;
			}

			set
			{
				// Returning early on an unchanged value avoids calling c1_2 when nothing changed.
				if (_Project.i.GroupSourcesByPaths == value)
					return;

				_Project.i.GroupSourcesByPaths = value;
				_Project.c1_2();
			}
		}

		public bool GroupByTypes
		{
			get
			{
				return _Project.i.GroupSourcesByTypes;
			}

			set
			{
				// As with GroupByPaths, an unchanged value skips the c1_2 call.
				if (_Project.i.GroupSourcesByTypes == value)
					return;

				_Project.i.GroupSourcesByTypes = value;
				_Project.c1_2();
			}
		}
	}
}
