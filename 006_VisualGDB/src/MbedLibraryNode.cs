/*
 * Tree node for one mbed library inside an mbed project. Its data and commands come from the c81
 * it wraps, and the library's folder decides whether it may be deleted. Deletion and version
 * updates go through the host's library manager. The browse object shows the library path and a
 * one-line description read from it.
 */
using System;
using System.IO;
using System.Linq;

class MbedLibraryNode : ProjectNode, IProjectNodeExtension
{
	/// <summary>
	/// Null when the c81's f link is missing or its data is not a MbedLibrary.
	/// </summary>
	public MbedLibrary Library { get => (h as c81).f?.h as MbedLibrary; }

	public MbedLibraryNode(ProjectHost host, c81 library) : base(host, library, true, false)
	{
		((ListItemBase<ProjectSettings, Images.ImageIndex, ProjectConfiguration>)this).l_2 = Images.ImageIndex.Package;
		this.y = new MbedLibraryCommandHandler(host, library);
	}

	protected override BuildRequest3[] CreateChildren()
	{
		return new BuildRequest3[0];
	}

	protected override object CreateBrowseObject()
	{
		return new MbedLibraryBrowseObject((ProjectHost)this.u, this);
	}

	public override ItemEditPolicy Kind
	{
		get
		{
			// A library with no path is reported as ItemEditPolicy.a, and deleting it is refused.
			if (Library?.Folder == null)
				return ItemEditPolicy.a;
			return ItemEditPolicy.c;
		}
	}

	/// <summary>
	/// Deletion passes the folder's name without extension to the manager's remove command. For
	/// example, a folder path ending in mylib.lib passes mylib.
	/// </summary>
	public override void Delete(bool deleteFiles)
	{
		var path = Library?.Folder;
		if (path == null)
			throw new Exception("Cannot delete a library");

		((ProjectHost)this.u).o.RemoveLibrary(Path.GetFileNameWithoutExtension(path), deleteFiles);
	}

	private class MbedLibraryBrowseObject : ProjectNode.BrowseObject
	{
		private readonly ProjectHost _Host;
		private readonly MbedLibraryNode _Node;

		public MbedLibraryBrowseObject(ProjectHost host, MbedLibraryNode node) : base(host, node)
		{
			this._Host = host;
			this._Node = node;
		}

		public string LibraryPath { get => this._Node?.Library?.Folder; }

		public string Description
		{
			get
			{
				try
				{
					if (this.LibraryPath == null)
						return "";

					// Only the first line is read, an empty file gives an empty string, and the
					// text is capped at 1024 characters.
					var o = File.ReadAllLines(this.LibraryPath)?.FirstOrDefault() ?? "";

					if (o.Length > 1024)
						o = o.Substring(0, 1024);
					return o;
				}
				catch (Exception ex)
				{
					// Read errors become the message in parentheses rather than an exception.
					return "(" + ex.Message + ")";
				}
			}
		}
	}

	private class MbedLibraryCommandHandler : ProjectNode.ProjectNodeFactory
	{
		private readonly ProjectHost _Host;
		private readonly c81 _Library;

		public MbedLibraryCommandHandler(ProjectHost host, c81 library) : base(host, library, default(ProjectDisplayMode?))
		{
			_Host = host;
			_Library = library;
		}

		public override bool? CanExecute(object command)
		{
			// Claims ProjectDisplayMode.a, which Execute turns into a version update.
			if (command is ProjectDisplayMode mode && mode == ProjectDisplayMode.a)
				return true;
			return base.CanExecute(command);
		}

		public override void Execute(EventSender sender, object command)
		{
			if (command is ProjectDisplayMode mode && mode == ProjectDisplayMode.a)
			{
				// The command fails with an error when the library data is not a MbedLibrary.
				_Host.o.UpdateLibraryVersion(_Library.f.h as MbedLibrary ?? throw new Exception("Invalid mbed library"));
				return;
			}
			base.Execute(sender, command);
		}
	}
}
