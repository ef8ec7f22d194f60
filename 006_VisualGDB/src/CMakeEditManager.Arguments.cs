using System;

internal partial class CMakeEditManager
{
	/// <summary>
	/// A file created next to a new CMake target: its name and contents, both templates in which
	/// the target name and source list placeholders are expanded.
	/// </summary>
	public class SourceArgument
	{
		public string NameTemplate;
		public string ContentTemplate;

		public override string ToString() => NameTemplate;
	}

	/// <summary>
	/// How AddLinkDependencies behaves: whether it asks before creating or referencing a
	/// CMakeLists.txt file, and whether the first created file is selected afterwards.
	/// </summary>
	[Flags]
	public enum RefreshOptions
	{
		Default = 0,
		/// <summary>CMake files are created and referenced without asking.</summary>
		NoConfirmation = 1,
		/// <summary>The first file created is selected in the project tree.</summary>
		SelectCreatedFile = 2,
	}
}
