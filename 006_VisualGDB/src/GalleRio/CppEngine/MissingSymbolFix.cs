using System;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// A way to make an undeclared symbol known: include a header, or run a custom action.
	/// </summary>
	public abstract class MissingSymbolFix
	{
		public class Include : MissingSymbolFix
		{
			/// <summary>
			/// The header path as written after #include.
			/// </summary>
			public readonly string RelativePath;

			public Include(string relativePath)
			{
				RelativePath = relativePath;
			}
		}

		public class Custom : MissingSymbolFix
		{
			public string Text;
			public Action FixAction;
		}
	}
}
