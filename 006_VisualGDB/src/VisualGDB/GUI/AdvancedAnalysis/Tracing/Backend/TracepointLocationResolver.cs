using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	/// <summary>
	/// Reads and makes the persistent locations of tracepoints set on source lines. Such a
	/// location keeps the file, the 1-based line and the text of that line (so a moved line can be
	/// recognized), one per line of the stored value.
	/// </summary>
	public static class TracepointLocationResolver
	{
		const char Separator = '\n';

		/// <summary>
		/// Splits a source-line location into the file and line, and the line's text. False when the
		/// location is not a source-line location.
		/// </summary>
		public static bool TryParseSourceLine(PersistentTracepointLocation persistentLocation, out SourceLocation2 location, out string lineText)
		{
			location = default(SourceLocation2);
			lineText = null;
			if (!persistentLocation.IsValid)
				return false;

			string[] parts = persistentLocation.Value.Split(new[] { Separator }, 3);
			if (parts.Length < 2 || string.IsNullOrEmpty(parts[0]))
				return false;
			if (!int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int line) || line <= 0)
				return false;

			location = new SourceLocation2(parts[0], line);
			lineText = parts.Length > 2 ? parts[2] : "";
			return true;
		}

		/// <summary>
		/// The persistent location of a tracepoint on the given source line with the given text.
		/// </summary>
		public static PersistentTracepointLocation FromSourceLine(SourceLocation2 location, string lineText)
		{
			if (!location.IsValid)
				throw new ArgumentException("A tracepoint location needs a file and a line number");
			return new PersistentTracepointLocation(location.FilePath + Separator + location.Line.ToString(System.Globalization.CultureInfo.InvariantCulture) + Separator + (lineText ?? "").Replace("\r", "").Replace("\n", " "));
		}
	}
}
