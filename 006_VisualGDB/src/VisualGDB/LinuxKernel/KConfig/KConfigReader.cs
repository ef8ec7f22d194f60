namespace VisualGDB.LinuxKernel.KConfig
{
	/// <summary>
	/// Holds the types of the KConfig reader; LogicalLine is one logical line of a Kconfig file (its
	/// continuation lines joined), as the parser reports it with an error.
	/// </summary>
	public class KConfigReader
	{
		public class LogicalLine
		{
			/// <summary>The Kconfig file the line is in.</summary>
			public string File;
			/// <summary>The line's number in the file, from 1 (its first physical line).</summary>
			public int LineNumber;
			/// <summary>The text of the line, continuation lines joined.</summary>
			public string Text;

			public LogicalLine(string file, int line, string text)
			{
				File = file;
				LineNumber = line;
				Text = text;
			}

			public override string ToString() => Text ?? "";
		}
	}
}
