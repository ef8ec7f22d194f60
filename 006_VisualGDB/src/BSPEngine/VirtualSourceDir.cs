namespace BSPEngine
{
	/// <summary>
	/// A folder of the project tree holding files that stay in the BSP; Name null shows as
	/// "Shared sources".
	/// </summary>
	public class VirtualSourceDir
	{
		public string Name;
		public string[] Files;
		public VirtualSourceDir[] Subdirs;
	}
}
