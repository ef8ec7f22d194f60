/*
 * Pairs the folder that receives source files with the one that receives headers, so both trees
 * grow in step.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalleRio
{
	public struct SourceAndHeaderFolders
	{
		public IProjectFolderEditContext Sources;
		public IProjectFolderEditContext Headers;

		public SourceAndHeaderFolders(IProjectFolderEditContext sources, IProjectFolderEditContext headers)
		{
			Sources = sources;
			Headers = headers;
		}

		public SourceAndHeaderFolders MakeSubfolders(string name)
		{
			// Creates one child folder named name under each of the two folders and returns the
			// two children as a new pair.
			return new SourceAndHeaderFolders(Sources.AddFolder(name, null), Headers.AddFolder(name, null));
		}
	}
}
