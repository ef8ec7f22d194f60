using System;
using System.Collections.Generic;
using VisualKernelCore.ExtractSymbolData;

namespace Dravidor.VisualGDB.CppArchitectLibrary.Commands.Helpers
{
	/// <summary>
	/// Edits the file list of a project tree folder: files can be added, removed and renamed
	/// (paths relative to the project), and each change is reported.
	/// </summary>
	internal interface IItemContext
	{
		DebugContext Context { get; }
		bool CanAttach(object target);
		void AddFiles(IEnumerable<string> paths);
		bool RemoveFile(string relativePath);
		FileOperation Rename(string relativePath, string newRelativeDir, out string newRelativePath);
		event EventHandler<StatusEventArgs> ItemChanged;
		/// <summary>
		/// Whether the item's path is a path of this machine (a Windows path), to be shown as it is
		/// rather than resolved against the project's (possibly remote) directories.
		/// </summary>
		bool HasNativePath(object item);
	}
}
