/*
 * Builds the project-tree nodes for an Arduino sketch and its libraries, and routes their commands
 * to the project. SourcesFolderNode lists the core library, the non-excluded referenced libraries
 * and any extra files, and places sketch files through the root sketch folder. Its handler sends
 * library, platform, programming and terminal commands to the project or its HeaderDiscoverer.
 * IncludeStripperNode stands for one library: removing it strips the sketch's includes for that
 * library, and its handler opens the library properties editor. The browse objects expose grouping
 * switches and library details.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.XPath;
using VisualGDB;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.ExternalProjectSubsystems.Embedded.Arduino;
using VisualGDBExtensibility;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Arduino.ArduinoCodeModel;

class SourcesFolderNode : ProjectNodeBase
{
	readonly ArduinoProject project;

	public SourcesFolderNode(ArduinoProject project, ProjectItemInfo target)
		: base(project, target, true, true)
	{
		this.project = project;
		AttachItem(target);
		ExpandByDefault = true;
		CommandHandler = new SourcesNodeActions(project, target);
	}

	/// <summary>
	/// The children come in this order: the core library (if any), one node holding the libraries,
	/// then the extra files (if any). Libraries come from rule groups whose target is a LibraryRef
	/// not marked excluded, sorted by name; a null name sorts as "" and so comes first.
	/// </summary>
	protected override BuildRequest3[] CreateNodes()
	{
		var nodes = new List<BuildRequest3>();
		var group = Backend.TargetGroup as SourcesInfo;
		if (group != null)
		{
			if (group.CoreRuleGroup != null)
				nodes.Add(new LibraryItem(group, group.CoreRuleGroup, true));

			LibraryItem[] libraries = Backend.TargetGroup.Rules.Groups.Values
				.Select(g => new KeyValuePair<BuildRuleGroup, LibraryRef>(g, g.Target as LibraryRef))
				.Where(p => p.Value != null && !p.Value.IsExcluded)
				.OrderBy(p => p.Value.Library?.Name ?? "")
				.Select(p => new LibraryItem(group, p.Key, false))
				.ToArray();
			nodes.Add(new LibrariesNode(libraries));

			if (group.ExtraFiles != null)
				nodes.Add(new ExtraFilesNode(group.ExtraFiles));
		}
		return nodes.ToArray();
	}

	protected override bool CanHandle(SourceNodeBase<ProjectModel, Images.ImageIndex, ProjectItem>.VirtualNode entry)
	{
		// This node accepts sketch nodes only.
		if (ArduinoProject.IsSketchNode(entry))
			return true;
		return false;
	}

	protected override IEnumerable<BuildRequest3> BuildChildren(IEnumerable<SourceNodeBase<ProjectModel, Images.ImageIndex, ProjectItem>.FileNode> entries)
	{
		// File nodes are keyed by display name using the sketch path comparer; a null display name
		// becomes "".
		var entriesByName = entries.ToOverridingDictionary(e => NameForComparison(e), VirtualSourceFolder.PathComparer.Instance);
		// The root sketch folder builds the folder tree from these entries. Whatever is still in
		// entriesByName after this call is appended after the tree's children.
		var root = (OwnerProject as ArduinoProject).SketchSettings.RootSketchFolder.CreateBackendObjectRecursively<ProjectModel, Images.ImageIndex, ProjectItem>(OwnerProject, Backend, entriesByName, null);
		return root.Children.Concat(entriesByName.Values.Cast<BuildRequest3>());
	}

	protected override object CreateBrowseObject()
	{
		return new BrowseObjectImpl(project, this);
	}

	string NameForComparison(SourceNodeBase<ProjectModel, Images.ImageIndex, ProjectItem>.FileNode __item)
	{
		return OwnerProject.GetDisplayName(__item) ?? "";
	}

	class SourcesNodeActions : NodeHandlerBase
	{
		readonly ArduinoProject project;

		public SourcesNodeActions(ArduinoProject project, ProjectItem item) : base(project, item, null)
		{
			this.project = project;
		}

		/// <summary>
		/// Enables ManageLibraries, Program, OpenTerminal and ManagePlatforms on this node; every
		/// other command is left to the base handler.
		/// </summary>
		public override bool? QueryStatus(object command)
		{
			if (command is ArduinoCommand arduinoCommand && arduinoCommand == ArduinoCommand.ManageLibraries)
				return true;

			if (command is CommandId id && (id == CommandId.Program || id == CommandId.OpenTerminal || id == CommandId.ManagePlatforms))
				return true;

			return base.QueryStatus(command);
		}

		public override void ExecuteCommand(CommandContext hier, object command)
		{
			// Each handled command returns at once, so the base handler never sees it; other
			// commands fall through to the base.
			if (command is ArduinoCommand arduinoCommand && arduinoCommand == ArduinoCommand.ManageLibraries)
			{
				project.HeaderDiscoverer.ManageLibraries();
				return;
			}

			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.Program:
						project.Program(true);
						return;
					case CommandId.OpenTerminal:
						project.ShowDeviceTerminal();
						return;
					case CommandId.ManagePlatforms:
						project.HeaderDiscoverer.ManagePlatforms();
						return;
				}
			}

			base.ExecuteCommand(hier, command);
		}
	}

	class BrowseObjectImpl : BrowseObject
	{
		readonly ArduinoProject _ArduinoProject;

		public BrowseObjectImpl(ArduinoProject project, ProjectNodeBase item) : base(project, item)
		{
			_ArduinoProject = project;
		}

		public bool GroupSourcesByTypes
		{
			get
			{
				return _Project.mSettings.GroupSourcesByTypes;
			}
			set
			{
				// The setting is changed, and the asynchronous refresh and reindex run, only when
				// the value actually differs. GroupSourcesByPaths below works the same way.
				if (_Project.mSettings.GroupSourcesByTypes == value)
					return;
				_Project.mSettings.GroupSourcesByTypes = value;
				_Project.RefreshSourcesAndReindexAsync();
			}
		}

		public bool GroupSourcesByPaths
		{
			get
			{
				return _Project.mSettings.GroupSourcesByPaths;
			}
			set
			{
				if (_Project.mSettings.GroupSourcesByPaths == value)
					return;
				_Project.mSettings.GroupSourcesByPaths = value;
				_Project.RefreshSourcesAndReindexAsync();
			}
		}
	}
}

/// <summary>
/// Tree node for one library under the sketch. Its ItemKind is always Locked.
/// </summary>
class IncludeStripperNode : ProjectNodeBase, IProjectConfig
{
    readonly ArduinoProject project;

    public IncludeStripperNode(ArduinoProject project, LibraryItem target)
        : base(project, target, false, true)
    {
        this.project = project;
        AttachItem(target);
        CommandHandler = new IncludeStripperActions(project, target);
    }

    public override StatusValue ItemKind
    {
        get { return StatusValue.Locked; }
    }

    /// <summary>
    /// The deleteFiles flag is not read. After confirmation, every #include in the sketch whose
    /// header exists in this library's source directory is removed, and any error is shown in a
    /// dialog rather than thrown.
    /// </summary>
    public override void RemoveIncludes(bool deleteFiles)
    {
        try
        {
            // Backend here is the LibraryItem that was passed to the constructor.
            if (SimpleDialogs.QuestionYN("This will remove all #include<> statements for headers from '" + VirtualPath + "'. Proceed?"))
                project.HeaderDiscoverer.UpdateSketchIncludes(null, new string[] { ((LibraryItem)Backend).Reference.Library.SourceDirectory });
        }
        catch (Exception ex)
        {
            SimpleDialogs.ReportException(ex);
        }
    }

    protected override object CreateBrowseObject()
    {
        return new IncludeStripperBrowseObject(OwnerProject, this);
    }

    class IncludeStripperActions : NodeHandlerBase
    {
        readonly LibraryItem library;
        readonly ArduinoProject project;

        public IncludeStripperActions(ArduinoProject project, LibraryItem library)
            : base(project, library, null)
        {
            this.library = library;
            this.project = project;
        }

        public override bool? QueryStatus(object command)
        {
            if (command is LibraryCommand libraryCommand && libraryCommand == LibraryCommand.EditProperties)
                return true;

            return base.QueryStatus(command);
        }

        public override void ExecuteCommand(CommandContext hier, object command)
        {
            // EditProperties opens the editor for the referenced library's library.properties; a
            // missing library reference throws.
            if (command is LibraryCommand libraryCommand && libraryCommand == LibraryCommand.EditProperties)
            {
                var operations = project.HeaderDiscoverer;
                var lib = library?.Reference?.Library;
                if (lib == null)
                    throw new Exception("Failed to retrieve the original library object");
                operations.UpdateLibraryProperties(lib);
            }

            base.ExecuteCommand(hier, command);
        }

    }

    public class IncludeStripperBrowseObject : BrowseObject
    {
        public IncludeStripperBrowseObject(ProjectModel project, IncludeStripperNode item)
            : base(project, item)
        {
        }

        /// <summary>
        /// Null when the backend is not a LibraryItem. In that case the properties below return
        /// null or false.
        /// </summary>
        LibraryRef LibraryReference
        {
            get { return (_Item.Backend as LibraryItem)?.Reference; }
        }

        public string SourceDirectory
        {
            get { return LibraryReference?.Library?.SourceDirectory; }
        }

        public string LibraryName
        {
            get { return LibraryReference?.Library?.Name; }
        }

        public bool HasArchiveFile
        {
            // True only when the archive file path is non-empty.
            get { return !string.IsNullOrEmpty(LibraryReference?.Library?.ArchiveFile); }
        }
    }
}
