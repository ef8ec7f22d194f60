namespace VisualGDB.LinuxKernel.KConfig
{
	/// <summary>
	/// Holds the types of the KConfig reader; i is one logical line of a Kconfig file (its
	/// continuation lines joined), as the parser reports it with an error.
	/// </summary>
	public class ir1
	{
		public class i
		{
			/// <summary>The Kconfig file the line is in.</summary>
			public string a;
			/// <summary>The line's number in the file, from 1 (its first physical line).</summary>
			public int g;
			/// <summary>The text of the line, continuation lines joined.</summary>
			public string Text;

			public i(string file, int line, string text)
			{
				a = file;
				g = line;
				Text = text;
			}

			public override string ToString() => Text ?? "";
		}
	}
}
