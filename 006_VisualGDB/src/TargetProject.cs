/*
 * Represents one build target as a project tree node, reading its project name from the
 * PROJECT_NAME variable in the target's Makefile and writing it back there. The constructor flag
 * makes a target primary, which enables browsing and swaps in a browse object whose grouping and
 * header-scan settings write through to the owning project. Child nodes are the target's own build
 * request plus two ir1 nodes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using BuildTarget = BuildRequest3;

internal partial class TargetProject : ProjectNodeBase, IProjectConfig
{
	private partial class ProjectBrowseObject : ProjectNodeBase.BrowseObject
	{
		public string TargetName => ((ProjectItem)((TargetProject)(object)_Item).TargetInfo)?.h?.e;

		public bool GroupSourcesByPaths
		{
			get
			{
				return  _Project.i.GroupSourcesByPaths;
			}
			set
			{
				// The equality check makes assigning the current value a no-op, so c1_2 runs only
				// on a real change.
				if (_Project.i.GroupSourcesByPaths != value)
				{
					 _Project.i.GroupSourcesByPaths = value;
					_Project.c1_2();
				}
			}
		}

		public bool GroupSourcesByTypes
		{
			get
			{
				return _Project.i.GroupSourcesByTypes;
			}
			set
			{
				if (_Project.i.GroupSourcesByTypes != value)
				{
					 _Project.i.GroupSourcesByTypes = value;
					_Project.c1_2();
				}
			}
		}

		public VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.HeaderScanMode ScanMode
		{
			get
			{
				return this.a.j.HeaderScanMode;
			}
			set
			{
				if (this.a.j.HeaderScanMode != value)
				{
					this.a.j.HeaderScanMode = value;
					// A scan-mode change calls z1 before f(false).
					_Project.z1();
					 _Project.f(false);
				}
			}
		}

		public ProjectBrowseObject(ProjectHost b, ProjectNodeBase a) : base(b, a)
		{
			this.a = b;
		}
	}

	private TargetContextInfo TargetInfo => (TargetContextInfo)(object)((SourceNodeBase<ProjectBase, ProjectHost2.ImageIndex, ProjectItem>)this).a;

	public bool IsPrimaryTarget => this.isBrowseEnabled;

	public override bool IsBrowseEnabled => IsPrimaryTarget;

	public override string ProjectName
	{
		get
		{
			try
			{
				// The exception is swallowed by the empty catch, so a missing makefile falls back
				// to the name below.
				PathResolver be = this.TargetInfo.h?.a ?? throw new Exception("Failed to locate the primary makefile for the current target");
				PathResolver ae = be;
				string af = string.Concat(bmo.g(ae.e).g, "\\Makefile");
				i53 ag = new i53(af, null);
				string an = ag.u1("PROJECT_NAME", 0, -1);
				if (!string.IsNullOrEmpty(an))
				{
					return an;
				}
			}
			catch
			{
			}
			// Reached when the makefile is missing or unreadable, or when PROJECT_NAME is empty.
			return ((SourceNodeBase<ProjectBase, ProjectHost2.ImageIndex, ProjectItem>)this).a1_2;
		}
	}

	public TargetProject(ProjectHost b, TargetContextInfo a, bool c = false)
		: base(b, a, true, true)
	{
		((ProjectNodeBase)this).a = b;
		// The flag c sets both fields, so IsPrimaryTarget and IsBrowseEnabled always match it.
		this.isBrowseEnabled = c;
		w_2(a);
		isPrimaryTarget = c;
		if (this.IsPrimaryTarget)
		{
			browseObject = new ProjectNodeBase.NodeHandlerBase(b, a, default(CommandId?));
		}
		else
		{
			browseObject = new p4(b, a, null, CommandId.h);
		}
	}

	public override void SetProjectName(string a)
	{
		// Unlike the getter, a missing makefile throws to the caller here.
		PathResolver ap = this.TargetInfo.h?.a ?? throw new Exception("Failed to locate the primary makefile for the current target");
		PathResolver ae = ap;
		NodeIdentifier af = bmo.g(ae.e + "/Makefile");
		((EspIdfComponents)(object)bmo.h1).GetVariable(af, "PROJECT_NAME", (Func<i53.c, EspIdfComponents.z>)EspIdfComponents.ClassifyEntryStatic, i53.q.e).Value = a;
		bmp = a;
	}

	protected override BuildTarget[] GetChildNodes()
	{
		// Null entries are dropped; a null TargetInfo.a leaves two nodes, otherwise three.
		return new BuildTarget[3]
		{
			this.TargetInfo.a,
			new ir1(this.TargetInfo, false),
			new ir1(this.TargetInfo, true)
		}.WhereNotNull<BuildTarget>().ToArray();
	}

	protected override object CreateBrowseObject()
	{
		if (IsPrimaryTarget)
		{
			// Only the primary target exposes grouping and scan-mode settings.
			return new ProjectBrowseObject(a, this);
		}
		return base.CreateBrowseObject();
	}

	protected override void AddCustomItems(List<el2> a)
	{
		base.AddCustomItems(a);
		// Target-specific items are appended after the base items.
		wy2.a(bmo, this.TargetInfo, a);
	}
}
