/*
 * Holds a resource directory, a flag for creating new files and two file filters, and can copy
 * them under another directory.
 */
using BSPEngine;
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Embedded.Semihosting
{
	public class SemihostingResourceManagerSettings
	{
		public string ResourceDirectory = "TestResources";
		public bool CanCreateNewFiles = true;
		public FileFilter ReadableFiles;
		public FileFilter WritableFiles;

		public SemihostingResourceManagerSettings WithResolvedDirectory(string resolvedDir)
		{
			// MemberwiseClone is shallow, so the copy shares the original's FileFilter instances.
			var res = (SemihostingResourceManagerSettings)MemberwiseClone();
			res.ResourceDirectory = resolvedDir;
			return res;
		}
	}
}
