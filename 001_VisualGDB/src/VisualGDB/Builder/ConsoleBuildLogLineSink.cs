using System;
using System.IO;

namespace VisualGDB.Builder
{
	/// <summary>
	/// Writes the formatted build output of the command-line program to its console, one line per
	/// message, in the IDE-friendly form (file(line,column): error : text) when there is one.
	/// </summary>
	internal class ConsoleBuildLogLineSink : IFormattedBuildLogLineSink
	{
		private readonly TextWriter _Writer;
		private readonly object _Lock = new object();

		public ConsoleBuildLogLineSink(TextWriter writer = null)
		{
			_Writer = writer ?? Console.Out;
		}

		public void OutputBuildMessage(string originalLine, string vsFriendlyLine, global::ParsedBuildMessage equivalentStructuredMessage = default(global::ParsedBuildMessage))
		{
			string line = vsFriendlyLine ?? originalLine;
			if (line == null)
				return;

			// Messages come from the build's output readers on several threads; the lock keeps
			// each line whole.
			lock (_Lock)
			{
				_Writer.WriteLine(line.TrimEnd('\r', '\n'));
				_Writer.Flush();
			}
		}
	}
}
