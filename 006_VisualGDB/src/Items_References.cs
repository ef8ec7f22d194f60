/*
 * Builds the tree nodes for a CMake project view: containers for references, additional outputs,
 * project item groups, CMake files and resource directories, and leaf nodes for outputs,
 * references and packages still loading. Each container takes its name from its underlying model
 * object, builds an ItemPath from an identifying string, and produces its children in
 * LoadChildren, sometimes passing them through ArrangeItemsWithOptions. Leaf and group nodes
 * re-bind to a fresh model object in MatchesItem, which compares an identifying key and refreshes
 * the displayed text and icon. Editing actions change project state through cdk and then ask it to
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using Microsoft.Win32;
using System.IO;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using MeldeTia;
using VisualGDB.Core.CMakeClient;

/// <summary>
/// Base for the leaf nodes below; it forwards the context and its s4 value to SourceNodeBase, and
/// SourceFileItem, LoadingPackageNode and ReferenceNode all pass expandable as false.
/// </summary>
internal abstract class ProjectItemBase : SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>
{
	protected ProjectItemBase(ProjectContext backend, bool expandable = true)
		: base(backend, backend.s4, expandable)
	{
	}
}

/// <summary>
/// Base for the container nodes; it forwards name, both images, backend.s4 and the wrapped item to
/// bf2 with a fixed false argument.
/// </summary>
internal abstract class ContainerNodeBase<_UnderlyingType> : bf2<_UnderlyingType, ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry> where _UnderlyingType : class
{
	protected ContainerNodeBase(ProjectContext backend, string name, ProjectHost.ImageIndex closedImage, ProjectHost.ImageIndex openImage, _UnderlyingType item)
		: base(backend, name, closedImage, openImage, backend.s4, item, false)
	{
	}
}

internal class ReferencesNode : ContainerNodeBase<ProjectModel.v>, ICommandTarget
{
	public ReferencesNode(ProjectContext backend, ProjectModel.v item)
		: base(backend, "References", ProjectHost.ImageIndex.Reference, ProjectHost.ImageIndex.Reference, item)
	{
		c = new ItemPath("cmake://" + item.b?.c_4 + "/references");
		m_2 = this;
	}

	#region ICommandTarget Members

	public object CommandKey
	{
		get { return CommandId.o; }
	}

	/// <summary>
	/// Only CommandId.j2 is acted on; any other command, or an object that is not a CommandId,
	/// returns without effect.
	/// </summary>
	public void ExecuteCommand(CommandContext host, object _command)
	{
		if (_command is CommandId)
		{
			CommandId command = (CommandId)_command;
			if (command == CommandId.j2)
			{
				cdk.o1.r2(cdj.b);
				return;
			}
		}
	}

	/// <summary>
	/// Reports true for j2 and null for everything else, matching what ExecuteCommand handles.
	/// </summary>
	public bool? QueryCommandStatus(object _command)
	{
		if (_command is CommandId)
		{
			CommandId command = (CommandId)_command;
			if (command == CommandId.j2)
				return true;
		}
		return null;
	}

	#endregion

	protected override string GetNodeName(ProjectModel.v _object)
	{
		return _object.b?.i.name;
	}

	/// <summary>
	/// Merges the model's references with the pending edits that cdk.o1.c2 returns for the target.
	/// With no edit collection the model list is used as is; otherwise entries whose c is listed in
	/// st.a are dropped and the values of st.c are appended. Example: references with c "X" and
	/// "Y", st.a holding "Y" and st.c holding Z give X, Z. ReferenceNode.RemoveReference records
	/// its removals in a collection from o1.c2, so a removed reference disappears here.
	/// </summary>
	protected override IEnumerable<BuildRequest3> LoadChildren(ProjectModel.v _object)
	{
		var st = cdk.o1.c2(_object.b);

		IEnumerable<BuildRequest3> items;
		if (st == null)
			items = _object.a?.ToArray();
		else
			items = _object.a.EnsureNotNull().Where(r => !st.a.Contains(r.c)).Concat(st.c.Values).ToArray();

		// Subclasses may rewrite the list here before it is returned; the base implementation
		// leaves it unchanged.
		AdjustChildren(ref items);
		return items;
	}

	protected virtual void AdjustChildren(ref IEnumerable<BuildRequest3> ai)
	{
	}
}

internal class AdditionalOutputsNode : ContainerNodeBase<ProjectModel.q>
{
	public AdditionalOutputsNode(ProjectContext backend, ProjectModel.q lib)
		: base(backend, "Additional Outputs", ProjectHost.ImageIndex.Folder_Output_Closed, ProjectHost.ImageIndex.Folder_Output_Open, lib)
	{
		c = new ItemPath("cmake://" + lib.d?.c_4 + "/outputs");
	}

	protected override string GetNodeName(ProjectModel.q _object)
	{
		return _object.d?.i.name;
	}

	protected override IEnumerable<BuildRequest3> LoadChildren(ProjectModel.q _object)
	{
		// Keeps only entries whose a flag is false; Cast checks at runtime that each remaining
		// entry is a BuildRequest3 and throws if one is not.
		return _object.a.Where(x => !x.a).Cast<BuildRequest3>();
	}
}

internal class SourceFileItem : ProjectItemBase
{
	/// <summary>
	/// The output this node currently shows; MatchesItem compares against its path, and the browse
	/// object reads it.
	/// </summary>
	ProjectModel.m _Output;

	public SourceFileItem(ProjectContext backend, ProjectModel.m output)
		: base(backend, false)
	{
		x_2 = k9.f;
		o_4 = ProjectHost.ImageIndex.File_Gear;
		// The path is taken from output.b?.t, so a null b passes null to i3.
		c = backend.i3(output.b?.t);
		_Output = output;
		MatchesItem(output);
	}

	/// <summary>
	/// Two outputs match when their b?.t strings are equal by value; outputs whose b is null both
	/// give null and therefore match each other.
	/// </summary>
	public override bool MatchesItem(object _object)
	{
		ProjectModel.m output = _object as ProjectModel.m;
		if (output == null)
			return false;
		if (output.b?.t != _Output.b?.t)
			return false;
		return true;
	}

	/// <summary>
	/// Wraps the browse object under the label "Additional Output" together with r_2.
	/// </summary>
	public override jb3 CreateBrowseObject()
	{
		return new u42(new BrowseObject(this), r_2, "Additional Output");
	}

	public class BrowseObject
	{
		SourceFileItem _Item;

		public BrowseObject(SourceFileItem sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string FullPath
		{
			get { return _Item._Output?.b?.t; }
		}
	}
}

internal class ProjectItemsNode : ContainerNodeBase<ak2>, ICommandTarget, b9, AddNewProjectItemWindow.INewProjectWindowItemCallbacks
{
	public ProjectItemsNode(ProjectContext backend, ak2 group)
		: base(backend, group.c, ProjectHost.ImageIndex.Folder_Filter_Closed, ProjectHost.ImageIndex.Folder_Filter_Open, group)
	{
		d_2 = this;
		m_2 = this;
		base.c = new ItemPath(group.UniqueID);
	}

	protected override string GetNodeName(ak2 _object)
	{
		return _object.c;
	}

	/// <summary>
	/// Each item from u() becomes a FileNode tied to this group, with the group's o copied into its
	/// d.
	/// </summary>
	protected override IEnumerable<BuildRequest3> LoadChildren(ak2 _object)
	{
		return _object.u().Select(i => new SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode(i, _object, oy1.d) { d = _object.o }).ToArray();
	}

	#region ICommandTarget Members

	public object CommandKey
	{
		get { return null; }
	}

	public bool? QueryCommandStatus(object _command)
	{
		if (_command is mn)
		{
			mn command = (mn)_command;
			if (command == mn.k6 || command == mn.wq)
				return true;
		}
		return null;
	}

	public void ExecuteCommand(CommandContext host, object _command)
	{
		if (_command is mn)
		{
			mn command = (mn)_command;
			if (command == mn.k6)
			{
				// Opens the new-item window in the directory of cdk.k_2 and hands its result to
				// IncludeNewFile.
				IncludeNewFile(AddNewProjectItemWindow.Run(cdj.s, Path.GetDirectoryName(cdk.k_2), this));
				return;
			}
			else if (command == mn.wq)
			{
				w9 messages = cdj.k;
				// Allows several files at once; the filter and title come from the message set in
				// cdj.k, and files are only included when the dialog returns true.
				OpenFileDialog ofd = new OpenFileDialog()
					{
						Filter = messages.b,
						InitialDirectory = Path.GetDirectoryName(cdk.k_2),
						Title = messages.a,
						Multiselect = true

					};
				if (ofd.ShowDialog() == true)
					IncludeExistingFiles(ofd.FileNames);
				return;
			}
		}
	}

	#endregion

	/// <summary>
	/// Hands the paths to cdj.p, then re-runs MatchesItem on the same object so the name and change
	/// subscription are refreshed.
	/// </summary>
	private void IncludeExistingFiles(string[] _files)
	{
		cdj.p(_files);
		MatchesItem(cdj);
	}

	/// <summary>
	/// The handler is removed first and added again at the end, so repeated calls leave at most one
	/// subscription from this node; if either check fails the method returns before re-adding it.
	/// </summary>
	public override bool MatchesItem(object _object)
	{
		if (cdj != null)
			cdj.j -= _ExternalChangeNotificationCallback;

		// Read before the base call so the comparison after it can detect whether UniqueID changed
		// across that call; when no object was bound before, uid is null and the check is skipped.
		string uid = cdj?.UniqueID;

		if (!base.MatchesItem(_object))
			return false;

		if (uid != cdj?.UniqueID && uid != null)
			return false;

		// Uses the same value GetNodeName returns for the displayed name.
		g1 = cdj?.c;

		if (cdj != null)
			cdj.j += _ExternalChangeNotificationCallback;
		return true;
	}

	private void _ExternalChangeNotificationCallback(object sender, cg1 e)
	{
		// Events from any object other than the one currently bound are ignored.
		if (sender == cdj)
			MatchesItem(cdj);
	}

	/// <summary>
	/// Example: Location "C:\proj\src" and FinalName "main.cpp" give "C:\proj\src\main.cpp". The
	/// template tag must be a ql1 or an exception is thrown before anything is written;
	/// CreateDirectory does nothing if the folder exists, and WriteAllText replaces an existing
	/// file with the template text, or empty text when a is null. The file is then included and
	/// passed to th.q1.k1.e1_2 when k1 is not null.
	/// </summary>
	private void IncludeNewFile(AddNewProjectItemWindow.RunResult result)
	{
		string fn = Path.Combine(result.Location, result.FinalName);
		ql1 template = result.Item?.Tag as ql1 ?? throw new Exception("Unexpected template tag");
		Directory.CreateDirectory(Path.GetDirectoryName(fn));
		File.WriteAllText(fn, template.a ?? "");
		IncludeExistingFiles(new[] { fn });
		th.q1.k1?.e1_2(fn, -1, -1, nr2.f);
	}

	public bool FileExists(string name)
	{
		// The name is mapped through cdj.q.f before the disk check.
		return File.Exists(cdj.q.f(name));
	}

	public string GetUniqueItemName(string name, string part)
	{
		return cdk.o(name, part, true);
	}

	public string BrowseForFolder(string oldFolder)
	{
		return cdk.c2(new ItemPath(oldFolder, oldFolder, false)).k;
	}
}

internal class CMakeFilesNode : ContainerNodeBase<xw1>, no
{
	public string CMakeFilesUrl
	{
		get { return "cmake://cmake_files"; }
	}

	public CMakeFilesNode(ProjectContext backend, xw1 files)
		: base(backend, "CMake Files", ProjectHost.ImageIndex.Folder_CMake_Closed, ProjectHost.ImageIndex.Folder_CMake_Open, files)
	{
		base.c = new ItemPath(CMakeFilesUrl);
	}

	protected override string GetNodeName(xw1 _object)
	{
		// Ignores its argument and reads the name through cdk cast to mm3, which throws if cdk is
		// not an mm3.
		return ((mm3)cdk).g_4?.r_2;
	}

	/// <summary>
	/// Returns null when there is no object or its a is null, since the resolver is built from a
	/// and cdk.q4. Duplicate entries are removed by Distinct using the element type's equality and
	/// entries flagged isCMake are skipped; each remaining path is resolved and wrapped in a
	/// FileNode with d set to 24.
	/// </summary>
	private SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode[] BuildFileNodes(xw1 _object)
	{
		if (_object == null || _object.a == null)
			return null;

		ur resolver = new ur(_object.a, cdk.q4);
		return _object.b.EnsureNotNull()
			.Distinct()
			.Where(f => !f.isCMake)
			.ArraySelect(f => new SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode(resolver.e(f.path), cdj, oy1.d) { d = 24 });
	}

	protected override IEnumerable<BuildRequest3> LoadChildren(xw1 _object)
	{
		var nodes = BuildFileNodes(_object);
		if (nodes == null)
			return null;
		// A null from BuildFileNodes is passed on as null rather than as an empty list.
		return SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.ArrangeItemsWithOptions(nodes, null, cdk.s5, null, this);
	}

	/// <summary>
	/// Same nodes as LoadChildren for the currently bound object, but without
	/// ArrangeItemsWithOptions.
	/// </summary>
	public SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode[] GetFileNodes()
	{
		return BuildFileNodes(cdj);
	}
}

internal class ResourceDirectoryNode : ContainerNodeBase<ProjectModel.a>, IResourceNode, no
{
	public ResourceDirectoryNode(ProjectContext backend, ProjectModel.a a)
		: base(backend, a.b?.Name, ProjectHost.ImageIndex.Folder_Resource_Closed, ProjectHost.ImageIndex.Folder_Resource_Open, a)
	{
		c = new ItemPath(a.UniqueID);
	}

	/// <summary>
	/// The current displayed name must equal the new object's b.Name; otherwise the result is false
	/// without asking the base class.
	/// </summary>
	public override bool MatchesItem(object _object)
	{
		ProjectModel.a ag2 = _object as ProjectModel.a;
		if (ag2 == null || g1 != ag2.b.Name)
			return false;
		return base.MatchesItem(_object);
	}

	#region IResourceNode Members

	public ResourceDirectoryReference ResourceDirectory => cdj.b;

	public ResourceNodeKind NodeKind => ResourceNodeKind.b;

	public string Description => null;

	public bool IsVirtual => false;

	public string ResourceUrl => "rsrc://" + c.k;

	#endregion

	protected override string GetNodeName(ProjectModel.a _object)
	{
		return _object.b.Name;
	}

	/// <summary>
	/// Each setter writes to the ResourceDirectoryReference and at once calls SaveAndReload, so
	/// every single property edit is saved and reloaded.
	/// </summary>
	public class BrowseObject : bf2<ProjectModel.a, ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.BrowseObject
	{
		ResourceDirectoryNode _Item;

		public BrowseObject(ResourceDirectoryNode item)
			: base(item)
		{
			_Item = item;
		}
		public string Name
		{
			get => _Item.ResourceDirectory.Name;
			set 
			{
				_Item.ResourceDirectory.Name = value;
				_Item.SaveAndReload();
			}
		}
		public string RelativePath
		{
			get => _Item.ResourceDirectory.RelativePath;
			set
			{
				_Item.ResourceDirectory.RelativePath = value;
				_Item.SaveAndReload();
			}
		}
		public string FileMasks
		{
			get => _Item.ResourceDirectory.FileMasks;
			set
			{
				_Item.ResourceDirectory.FileMasks = value;
				_Item.SaveAndReload();
			}
		}
		public bool IncludeSubdirectories
		{
			get => _Item.ResourceDirectory.IncludeSubdirectories;
			set
			{
				_Item.ResourceDirectory.IncludeSubdirectories = value;
				_Item.SaveAndReload();
			}
		}
	}

	protected override bf2<ProjectModel.a, ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.BrowseObject CreateBrowseObject()
	{
		return new BrowseObject(this);
	}

	private SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode[] CreateFolders(ProjectModel.a _object)
	{
		return _object.dwv.Select(CreateFolder).ToArray();
	}

	protected override IEnumerable<BuildRequest3> LoadChildren(ProjectModel.a _object)
	{
		var folders = CreateFolders(_object);
		if (folders == null)
			return null;
		return SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.ArrangeItemsWithOptions(folders, null, cdk.s5, null, this);
	}

	public SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode[] GetChildNodes()
	{
		return CreateFolders(cdj);
	}

	/// <summary>
	/// Looks up the target's settings in cdk.d5 by the key from b52.k; when there are no settings
	/// or no ResourceDirectories list nothing is removed and nothing is saved.
	/// </summary>
	public void RemoveResourceDirectory(bool askConfirmation)
	{
		CMakeBuildSubsystemSettings.CMakeTargetSpecificSettings ts = cdk.d5.GetOrDefault(b52.k(cdj.d));

		if (ts?.ResourceDirectories != null)
		{
			ts.ResourceDirectories.Remove(cdj.b);
			SaveAndReload();
		}
	}

	/// <summary>
	/// Calls cdk.r1 before cdk.t3(true); RemoveResourceDirectory and every BrowseObject setter go
	/// through here.
	/// </summary>
	private void SaveAndReload()
	{
		cdk.r1();
		cdk.t3(true);
	}

	public void Rename(string _newValue)
	{
		throw new NotSupportedException();
	}

	public void OnRenamed(string _newValue)
	{
	}

	private SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode CreateFolder(ChildItemNode item)
	{
		// Each child folder becomes a FileNode bound to this node's object with d set to 17.
		return new SourceNodeBase<ProjectContext, ProjectHost.ImageIndex, ProjectModel.SourceEntry>.FileNode(item, cdj, oy1.d) { d = 17 };
	}
}

internal class LoadingPackageNode : ProjectItemBase
{
	public LoadingPackageNode(ProjectContext backend, PendingItem d) : base(backend, false)
	{
		c = new ItemPath(d.UniqueID);
		// Example: a package whose a is "foo" is shown as "foo (loading...)".
		g1 = d.a + " (loading...)";
		o_4 = ProjectHost.ImageIndex.Package;
	}

	/// <summary>
	/// Never reports a match, whatever object is offered.
	/// </summary>
	public override bool MatchesItem(object _object)
	{
		return false;
	}
}

internal class ReferenceNode : ProjectItemBase, IResourceNode
{
	ProjectModel.r _Reference;

	public ReferenceNode(ProjectContext backend, ProjectModel.r reference)
		: base(backend, false)
	{
		x_2 = k9.f;
		g1 = reference.b;
		o_4 = ProjectHost.ImageIndex.Reference;
		_Reference = reference;
		// The reference always matches itself here, so this call applies MatchesItem's icon and
		// name, replacing the values just set when the target passes g2.
		MatchesItem(reference);
	}

	/// <summary>
	/// Matches on the reference's c. On a match, a target passing ProjectContext.g2 gets the
	/// UnitTest icon and a name read from settings b_12 under "TEST_FRAMEWORK_NAME", or null when
	/// there are no settings; other targets get the Reference icon and b. The new reference is then
	/// stored.
	/// </summary>
	public override bool MatchesItem(object _object)
	{
		ProjectModel.r reference = _object as ProjectModel.r;
		if (reference != null && reference.c == _Reference?.c)
		{
			if (ProjectContext.g2(reference.d))
			{
				o_4 = ProjectHost.ImageIndex.UnitTest;
				mp2 settings = cdk.b_12;
				g1 = settings == null ? null : j22.a(settings, reference.d.i.name, "TEST_FRAMEWORK_NAME");
			}
			else
			{
				o_4 = ProjectHost.ImageIndex.Reference;
				g1 = reference.b;
			}
			_Reference = reference;
			return true;
		}
		return false;
	}

	public override jb3 CreateBrowseObject()
	{
		return new u42(new BrowseObject(this), r_2, "CMake Reference");
	}

	public virtual ResourceNodeKind NodeKind => ResourceNodeKind.b;

	public string Description => null;

	public bool IsVirtual => false;

	/// <summary>
	/// The target_link_libraries() entry is found first by the target's own name and then by the
	/// name from cdk.o1.g2; both lookups and their exceptions come before the user is asked. On
	/// confirmation the entry's c is cleared, the reference is moved from the target's c collection
	/// to its a collection as d.c_4, and cdk.t3(false) is called.
	/// </summary>
	public void RemoveReference(bool askConfirmation)
	{
		if (_Reference.d == null)
			throw new Exception("Could not locate a target corresponding to " + _Reference.c);

		zb1.d changes = cdk.o1.v2(_Reference.a);
		var targetName = _Reference.d.i.name;
		hl2.c statement = changes.b?.SelectMany(s => s.a_2).FirstOrDefault(l => l.c == targetName);
		if (statement == null)
		{
			var alias = cdk.o1.g2(_Reference.d);
			statement = changes.b?.SelectMany(s => s.a_2).FirstOrDefault(l => l.c == alias);
		}

		if (statement == null)
			throw new Exception("Unable to locate a direct reference to " + _Reference.b + " among target_link_libraries() statements for " + _Reference.a.i.name);

		if (vg.d("Remove reference to " + _Reference.b + "?", new object[0]))
		{
			statement.c = null;
			zb1.o targetChanges = cdk.o1.c2(_Reference.a) ?? throw new Exception("Could not locate changes collection for target");
			targetChanges.c.Remove(_Reference.b);
			targetChanges.a.Add(_Reference.d.c_4);
			cdk.t3(false);
		}
	}

	public void Rename(string _newValue)
	{
		throw new NotSupportedException();
	}

	public void OnRenamed(string _newValue)
	{
	}

	public class BrowseObject
	{
		ReferenceNode _Item;

		public BrowseObject(ReferenceNode sourceFileItem)
		{
			_Item = sourceFileItem;
		}

		public string FullPath
		{
			// Reads the reference's c; RawPath below reads its f.
			get { return _Item._Reference?.c; }
		}

		public string RawPath
		{
			get { return _Item._Reference?.f; }
		}
	}
}
