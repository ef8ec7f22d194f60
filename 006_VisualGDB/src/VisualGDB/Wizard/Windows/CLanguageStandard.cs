/*
 * A selectable language standard that shows its Name and, when it has a compiler option, merges
 * that option into CXXFLAGS, or into CFLAGS when CPP is false.
 */
using VisualGDBExtensibility;

namespace VisualGDB.Wizard.Windows
{
	public class CLanguageStandard
	{
		public string Name;
		public string CompilerOption;
		public string MSBuildOption;
		public bool CPP = true;
		public override string ToString() { return Name; }
		/// <summary>
		/// An empty CompilerOption leaves flags untouched; otherwise a ToolFlags holding only the
		/// option is merged with the current flags.
		/// </summary>
		public void Apply(ref BSPEngine.ToolFlags flags)
		{
			if(!string.IsNullOrEmpty(CompilerOption))
			{
				if(!CPP)
					flags = new BSPEngine.ToolFlags() { CFLAGS = CompilerOption }.Merge(flags);
				else
					flags = new BSPEngine.ToolFlags() { CXXFLAGS = CompilerOption }.Merge(flags);
			}
		}
	}
}
