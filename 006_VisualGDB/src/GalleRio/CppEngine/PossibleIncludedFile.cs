namespace GalleRio.CppEngine
{
	/// <summary>
	/// A header that may declare a missing symbol. FullPath may be null when only the path relative
	/// to an include directory is known.
	/// </summary>
	public struct PossibleIncludedFile
	{
		public readonly string FullPath;
		public readonly string RelativePath;

		public PossibleIncludedFile(string fullPath, string relativePath)
		{
			FullPath = fullPath;
			RelativePath = relativePath;
		}

		/// <summary>
		/// The text after #include. Quotes are used because a quoted include also searches the
		/// include directories, so it finds the file however it was located.
		/// </summary>
		public string IncludeArgument => "\"" + RelativePath + "\"";
	}
}
