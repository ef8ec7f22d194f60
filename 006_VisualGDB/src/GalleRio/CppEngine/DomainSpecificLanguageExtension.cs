namespace GalleRio.CppEngine
{
	/// <summary>
	/// Language rules a project adds on top of plain C/C++; Arduino sketches get generated
	/// prototypes and extra header suggestions.
	/// </summary>
	public abstract class DomainSpecificLanguageExtension
	{
		/// <summary>Headers the extension suggests in #include completion besides the found files (null for none).</summary>
		public IExtraSuggestedHeaderProvider HeaderProvider;

		public class Arduino : DomainSpecificLanguageExtension
		{
			public string MainSketchPath;
			public string PrototypeMacroName;
		}
	}
}
