using System.Collections.Generic;
using System.Linq;
using VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Controllers;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// A folder of the tracepoint list: its own tracepoints and sub-folders, in the order the list
	/// shows them. Tracepoints and folders can be moved between folders by dragging them.
	/// </summary>
	public class BreakpointSynchronizer
	{
		readonly List<BreakpointSynchronizer> _ChildFolders = new List<BreakpointSynchronizer>();
		readonly List<ITracepointInfo2> _Tracepoints = new List<ITracepointInfo2>();

		public BreakpointSynchronizer(string name)
		{
			Name = name;
		}

		public string Name { get; set; }
		public BreakpointSynchronizer ParentFolder { get; private set; }

		public BreakpointSynchronizer[] ChildFolders => _ChildFolders.ToArray();
		public ITracepointInfo2[] Tracepoints => _Tracepoints.ToArray();

		/// <summary>
		/// The tracepoints of this folder and of all its sub-folders.
		/// </summary>
		public IEnumerable<ITracepointInfo2> GetAllTracepoints()
		{
			return _Tracepoints.Concat(_ChildFolders.SelectMany(f => f.GetAllTracepoints()));
		}

		readonly List<PersistentTracepointLocation> _ClaimedLocations = new List<PersistentTracepointLocation>();

		/// <summary>
		/// Places the tracepoint set at location in this folder (the folder for new tracepoints).
		/// A location that some folder of this tree already holds stays where it is unless move is
		/// set; with move it is taken out of its old folder first.
		/// </summary>
		public void ClaimLocation(bool move, PersistentTracepointLocation location)
		{
			if (!location.IsValid)
				return;
			var root = this;
			while (root.ParentFolder != null)
				root = root.ParentFolder;
			var owner = root.FindFolderOfLocation(location);
			if (owner == this)
				return;
			if (owner != null)
			{
				if (!move)
					return;
				owner._ClaimedLocations.Remove(location);
			}
			_ClaimedLocations.Add(location);
		}

		BreakpointSynchronizer FindFolderOfLocation(PersistentTracepointLocation location)
		{
			if (_ClaimedLocations.Contains(location) || _Tracepoints.Any(t => t.Location.Equals(location)))
				return this;
			return _ChildFolders.Select(f => f.FindFolderOfLocation(location)).FirstOrDefault(f => f != null);
		}

		public BreakpointSynchronizer AddFolder(string name)
		{
			var folder = new BreakpointSynchronizer(name) { ParentFolder = this };
			_ChildFolders.Add(folder);
			return folder;
		}

		BreakpointSynchronizer FindFolderOf(ITracepointInfo2 tracepoint)
		{
			if (_Tracepoints.Contains(tracepoint))
				return this;
			return _ChildFolders.Select(f => f.FindFolderOf(tracepoint)).FirstOrDefault(f => f != null);
		}

		bool IsSameOrAncestorOf(BreakpointSynchronizer folder)
		{
			for (var f = folder; f != null; f = f.ParentFolder)
				if (f == this)
					return true;
			return false;
		}

		/// <summary>
		/// Moves the dragged tracepoints and folders (found anywhere under root) into this folder,
		/// before relativeTo when it is one of this folder's entries, otherwise at the end. A folder
		/// is never moved into itself or its own sub-folders.
		/// </summary>
		public void MoveChildren(TracepointNodeBase[] items, BreakpointSynchronizer root, TracepointNodeBase relativeTo)
		{
			foreach (var item in items ?? new TracepointNodeBase[0])
			{
				if (item is TracepointWrapper wrapper && wrapper.Tracepoint != null)
				{
					if (relativeTo == item)
						continue;
					root.FindFolderOf(wrapper.Tracepoint)?._Tracepoints.Remove(wrapper.Tracepoint);
					int index = relativeTo is TracepointWrapper before ? _Tracepoints.IndexOf(before.Tracepoint) : -1;
					if (index < 0)
						_Tracepoints.Add(wrapper.Tracepoint);
					else
						_Tracepoints.Insert(index, wrapper.Tracepoint);
				}
				else if (item is TracepointFolderWrapper folderWrapper && folderWrapper.Folder != null)
				{
					var folder = folderWrapper.Folder;
					if (folder.IsSameOrAncestorOf(this))
						continue;
					folder.ParentFolder?._ChildFolders.Remove(folder);
					int index = relativeTo is TracepointFolderWrapper before ? _ChildFolders.IndexOf(before.Folder) : -1;
					if (index < 0)
						_ChildFolders.Add(folder);
					else
						_ChildFolders.Insert(index, folder);
					folder.ParentFolder = this;
				}
			}
		}
	}
}
