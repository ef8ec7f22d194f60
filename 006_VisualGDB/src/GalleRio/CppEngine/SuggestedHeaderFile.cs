namespace GalleRio.CppEngine
{
	/// <summary>
	/// A header offered for completion inside #include, by name and full path.
	/// </summary>
	public class SuggestedHeaderFile
	{
		public string Name;
		public string FullPath;
	}
}
