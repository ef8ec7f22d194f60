namespace BSPEngine
{
	/// <summary>
	/// A file from outside the sample folder that a new project gets a copy of.
	/// </summary>
	public class AdditionalSourceFile
	{
		public string SourcePath;
		/// <summary>
		/// May contain subfolders; null keeps the source's file name.
		/// </summary>
		public string TargetFileName;
		public bool DoNotAddToSolutionExplorer;
	}
}
