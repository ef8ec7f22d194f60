/*
 * Shows one library in the project tree as a leaf node with a package icon and no build children.
 * It reports Missing when the library behind its folder has no path. It removes the library by its
 * file name without extension. Its property page shows the path and the file's first line, and
 * read errors appear as text instead of exceptions. Its handler enables one command, which imports
 * the folder's library.
 */
using System;
using System.IO;
using System.Linq;
using BuildTarget = BuildRequest3;

class LibraryNode : ProjectNodeBase, IProjectConfig
{
	/// <summary>
	/// Null when the folder's payload is missing or is not an MbedLibrary; the members below treat
	/// that as no library.
	/// </summary>
	public MbedLibrary Library => (base.a as LibraryFolderNode).b?.i as MbedLibrary;

	public LibraryNode(ProjectContext2 project, LibraryFolderNode folder) : base(project, folder, true, false)
	{
		x_2 = ProjectHost2.ImageIndex.Package;
		z_2 = new LibraryActionHandler(project, folder);
	}

	/// <summary>
	/// An empty array makes the library a leaf with no build children.
	/// </summary>
	protected override BuildTarget[] CreateChildItems()
	{
		return new BuildTarget[0];
	}

	protected override object CreateBrowseObject()
	{
		return new LibraryProperties((ProjectContext2)bmo, this);
	}

	public override StatusValue Availability
	{
		get
		{
			// A library with no path is shown as Missing rather than as available.
			if (Library?.b == null)
				return StatusValue.Missing;
			return StatusValue.Present;
		}
	}

	public override void Remove(bool toTrash)
	{
		// The name passed on is the file name without extension, e.g. C:\proj\Foo.lib gives Foo.
		string path = Library?.b;
		if (path == null)
			throw new Exception("Cannot delete a library");
		((ProjectContext2)bmo).g.RemoveLibrary(Path.GetFileNameWithoutExtension(path), toTrash);
	}

	private class LibraryProperties : ProjectNodeBase.BrowseObject
	{
		const int MaxFirstLineLength = 1024;

		readonly ProjectContext2 _Context;
		readonly LibraryNode _Node;

		public LibraryProperties(ProjectContext2 project, LibraryNode node) : base(project, node)
		{
			_Context = project;
			_Node = node;
		}

		public string LibraryPath => _Node?.Library?.b;

		public string Description
		{
			get
			{
				try
				{
					if (LibraryPath == null)
						return "";

					// The whole file is read but only its first line is kept; an empty file gives
					// an empty string.
					string s = File.ReadAllLines(LibraryPath)?.FirstOrDefault() ?? "";
					if (s.Length > MaxFirstLineLength)
						s = s.Substring(0, MaxFirstLineLength);
					return s;
				}
				catch (Exception ex)
				{
					// A read failure, such as a missing file, shows up as (message) rather than
					// escaping the getter.
					return "(" + ex.Message + ")";
				}
			}
		}
	}

	private class LibraryActionHandler : ProjectNodeBase.NodeHandlerBase
	{
		readonly ProjectContext2 _Project;
		readonly LibraryFolderNode _Folder;

		public LibraryActionHandler(ProjectContext2 project, LibraryFolderNode folder) : base(project, folder, null)
		{
			_Project = project;
			_Folder = folder;
		}

		public override bool? QueryStatus(object command)
		{
			if (command is CommandId id && id == CommandId.a)
				return true;
			return base.QueryStatus(command);
		}

		public override void Execute(EventSender context, object command)
		{
			if (command is CommandId id && id == CommandId.a)
			{
				// Throws when the payload is not an MbedLibrary, so ImportLibrary is never handed
				// null.
				_Project.g.ImportLibrary(_Folder.b.i as MbedLibrary ?? throw new Exception("Invalid mbed library"));
				return;
			}
			base.Execute(context, command);
		}
	}
}
