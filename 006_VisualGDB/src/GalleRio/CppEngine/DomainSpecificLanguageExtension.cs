namespace GalleRio.CppEngine
{
	/// <summary>
	/// Language rules a project adds on top of plain C/C++; Arduino sketches get generated
	/// prototypes and extra header suggestions.
	/// </summary>
	public abstract class DomainSpecificLanguageExtension
	{
		public class Arduino : DomainSpecificLanguageExtension
		{
			public string MainSketchPath;
			public string PrototypeMacroName;
			public IExtraSuggestedHeaderProvider HeaderProvider;
		}
	}
}
