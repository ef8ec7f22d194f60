namespace BSPEngine
{
	/// <summary>
	/// An imported project's folder tree, saved with paths relative to the import folder.
	/// </summary>
	public struct VirtualDirectorySnapshot
	{
		public string Name;
		public VirtualFileSnapshot[] Files;
		public VirtualDirectorySnapshot[] Subdirectories;
	}
}
