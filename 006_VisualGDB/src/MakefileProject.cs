/*
 * Exposes a makefile-based project node whose name comes from the PROJECT_NAME variable of the
 * primary Makefile that the build configuration points to. The constructor's flag decides whether
 * the project is shared, and that choice selects the node factory, the browse object and whether
 * renaming is allowed. The nested settings object writes grouping and header-scan options, acting
 * only when a value changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

internal class MakefileProject : ProjectNode, IProjectNodeExtension
{
	public bool IsSharedProject => c;

	private BuildConfiguration Configuration => (BuildConfiguration)h;

	/// <summary>
	/// Only shared projects can be renamed; SetProjectName is the matching write path.
	/// </summary>
	public override bool CanRenameProject => IsSharedProject;

	public override string ProjectName
	{
		get
		{
			try
			{
				MakefileLocation obj = Configuration.e?.h;
				if (obj == null)
				{
					throw new Exception("Failed to locate the primary makefile for the current target");
				}
				// The Makefile is looked up in the directory of the located makefile, and
				// PROJECT_NAME is read from it.
				string path = u.n(obj.c).h + "\\Makefile";
				string name = new MakefileReader(path, null).p("PROJECT_NAME", 0, -1);
				if (!string.IsNullOrEmpty(name))
				{
					return name;
				}
			}
			catch
			{
			}
			// Both a thrown exception and an empty PROJECT_NAME fall back to the base class value.
			return base.h_2;
		}
	}

	public MakefileProject(ProjectContext a, BuildConfiguration c, bool b = false)
		: base(a, c, sourceExclusionStateSupported: true, sourceExcludedChildrenSupported: true)
	{
		i = a;
		this.c = b;
		a_2(c);
		m_2 = b;
		if (IsSharedProject)
		{
			y = new ProjectNodeFactory(a, c);
		}
		else
		{
			y = new ProjectNodeDefault(a, c, null, ProjectDisplayMode.g);
		}
	}

	public override void SetProjectName(string a)
	{
		MakefileLocation obj = Configuration.e?.h;
		if (obj == null)
		{
			// Unlike the getter, which falls back to the base name, renaming throws when no
			// makefile is found.
			throw new Exception("Failed to locate the primary makefile for the current target");
		}
		ProjectPath fileName = u.n(obj.c + "/Makefile");
		((EspIdfComponentProvider)u.a_2).GetVariable(fileName, "PROJECT_NAME", EspIdfComponentProvider.ClassifyEntry, MakefileReader.MakefileVariableKind.d).Value = a;
		p = a;
	}

	protected override BuildRequest3[] CreateChildNodes()
	{
		// WhereNotNull drops Configuration.f when it is null, so two or three child nodes result.
		return new BuildRequest3[3]
		{
			Configuration.f,
			new ProjectItemFilter(Configuration),
			new ProjectItemFilter(Configuration, shared: true)
		}.WhereNotNull().ToArray();
	}

	protected override object CreateBrowseObject()
	{
		if (!IsSharedProject)
		{
			return base.CreateBrowseObject();
		}
		return new MakefileProjectSettings(i, this);
	}

	protected override void AddSourceItems(List<ProjectItem2> a)
	{
		base.AddSourceItems(a);
		SourceItemGrouper.c(u, Configuration, a);
	}

	private class MakefileProjectSettings : ProjectNode.BrowseObject
	{
		public MakefileProjectSettings(ProjectContext b, ProjectNode a)
			: base(b, a)
		{
			e = b;
		}

		public string ProjectDirectory => ((ProjectConfiguration)((MakefileProject)_Item).Configuration)?.c?.c;

		public bool GroupByPaths
		{
			get
			{
				return _Project.j.GroupSourcesByPaths;
			}
			set
			{
				// Comparing first skips the project call when the same value is assigned again.
				if (_Project.j.GroupSourcesByPaths != value)
				{
					_Project.j.GroupSourcesByPaths = value;
					_Project.n1_4();
				}
			}
		}

		public bool GroupByTypes
		{
			get
			{
				return _Project.j.GroupSourcesByTypes;
			}
			set
			{
				if (_Project.j.GroupSourcesByTypes != value)
				{
					_Project.j.GroupSourcesByTypes = value;
					_Project.n1_4();
				}
			}
		}

		public HeaderScanMode HeaderScan
		{
			get
			{
				return e.f1.HeaderScanMode;
			}
			set
			{
				if (e.f1.HeaderScanMode != value)
				{
					// A header-scan change makes two project calls, in this order, after the value
					// is stored.
					e.f1.HeaderScanMode = value;
					_Project.k1();
					_Project.t(false);
				}
			}
		}
	}
}
