/*
 * Carries a path, its rebasing direction and the file-system accessor.
 */
using System;

namespace VelmeNex.WPF.FilesAndLists
{
	public class RebasePathEventArgs : EventArgs
	{
		public string Path;
		public RelativePathTransformDirection Direction;
		public IFSAccessor Accessor;
	}
}
