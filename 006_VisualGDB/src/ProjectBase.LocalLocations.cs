using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Backend;

/// <summary>
/// Local directories the tree of a project shows under a virtual node (the Android files of an
/// Android project, the SPIFFS image of an ESP-IDF one...), followed on disk while the project is
/// loaded.
/// </summary>
internal abstract partial class ProjectBase
{
	readonly List<FileSystemWatcher> _LocationWatchers = new List<FileSystemWatcher>();

	/// <summary>
	/// Makes a virtual node show a local directory: its subdirectories become child nodes (with
	/// their own contents) and its files file nodes, as far as the node's provider accepts them.
	/// With watch, the listing follows changes on disk until the project is disposed.
	/// </summary>
	public void AddLocalLocation<_ProjectType, _IconIndexType, _TargetType>(SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.VirtualNode node, bool watch)
		where _IconIndexType : struct
		where _TargetType : INamedResource
	{
		string dir = node?.PathInfo?.FullPath;
		if (string.IsNullOrEmpty(dir))
			return;
		LoadLocalLocation(node, dir);
		if (!watch || !Directory.Exists(dir))
			return;
		var watcher = new FileSystemWatcher(dir) { IncludeSubdirectories = true };
		FileSystemEventHandler changed = (s, e) => HostHelpers.TryBeginInvoke(() =>
		{
			if (!IsDisposed)
				LoadLocalLocation(node, dir);
		}, false);
		watcher.Created += changed;
		watcher.Deleted += changed;
		watcher.Renamed += (s, e) => changed(s, e);
		watcher.EnableRaisingEvents = true;
		lock (_LocationWatchers)
			_LocationWatchers.Add(watcher);
	}

	static void LoadLocalLocation<_ProjectType, _IconIndexType, _TargetType>(SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.VirtualNode node, string dir)
		where _IconIndexType : struct
		where _TargetType : INamedResource
	{
		try
		{
			var children = new List<BuildRequest3>();
			foreach (var sub in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.InvariantCultureIgnoreCase))
			{
				if (!node.Validate(sub, true))
					continue;
				var child = node.CreateChild(Path.GetFileName(sub));
				LoadLocalLocation(child, sub);
				children.Add(child);
			}
			foreach (var file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.InvariantCultureIgnoreCase))
			{
				if (node.Validate(file, false))
					children.Add(new SourceNodeBase<_ProjectType, _IconIndexType, _TargetType>.FileNode(node.PathInfo.Combine(Path.GetFileName(file)), node.Category));
			}
			node.SetChildrenAndNotify(children.ToArray(), null);
		}
		catch (Exception ex)
		{
			node.SetChildrenAndNotify(new BuildRequest3[0], ex);
		}
	}

	/// <summary>Stops following the local directories shown in the tree.</summary>
	protected void DisposeLocationWatchers()
	{
		lock (_LocationWatchers)
		{
			foreach (var watcher in _LocationWatchers)
			{
				watcher.EnableRaisingEvents = false;
				watcher.Dispose();
			}
			_LocationWatchers.Clear();
		}
	}
}
