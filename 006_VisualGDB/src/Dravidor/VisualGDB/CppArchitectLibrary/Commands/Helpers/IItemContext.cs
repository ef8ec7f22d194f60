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
	}
}
