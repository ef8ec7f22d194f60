namespace VisualGDB.Builder
{
	/// <summary>
	/// Represents a message in the build output and its location in code (if applicable).
	/// </summary>
	public struct ParsedBuildMessage
	{
		/// <summary>
		/// Message type.
		/// </summary>
		public BuildMessageType Type;

		/// <summary>
		/// File path (if applicable). Lines and columns are 1-based.
		/// </summary>
		public string File;

		/// <summary>
		/// Line number
		/// </summary>
		public int Line;

		/// <summary>
		/// Column number.
		/// </summary>
		public int Column;

		/// <summary>
		/// Message text.
		/// </summary>
		public string Message;

		/// <summary>
		/// Original line containing the message (or a short replacement message if the original was multi-line).
		/// </summary>
		public string OriginalLine;

		/// <summary>
		/// Formats the message for VS Output Window.
		/// </summary>
		/// <returns></returns>
		public string FormatUsingVSFormat()
		{
			// Unrecognised messages are echoed verbatim, since they carry no reliable file or line
			// to format.
			if (Type == BuildMessageType.Invalid)
				return this.OriginalLine;
			else if (Type == BuildMessageType.InclusionPoint)
			{
				// A zero column means none is known, so it is left out rather than printed as
				// "(12,0)".
				if (Column == 0)
					return string.Format("{0}({1}):", File, Line);
				else
					return string.Format("{0}({1},{2}):", File, Line, Column);
			}
			else if (Column == 0)
				return string.Format("{0}({1}): {2} : {3}", File, Line, TypeText, EffectiveMessage);
			else
				return string.Format("{0}({1},{2}): {3} : {4}", File, Line, Column, TypeText, EffectiveMessage);
		}

		/// <summary>
		/// Message text with prefix.
		/// </summary>
		public string EffectiveMessage
		{
			get
			{
				// The prefix is added only for display; Message itself stays unprefixed.
				if (Type == BuildMessageType.InternalCompilerError)
					return "internal compiler error: " + Message;
				else
					return Message;
			}
		}

		/// <summary>
		/// Type of message as text.
		/// </summary>
		public string TypeText
		{
			get
			{
				switch (Type)
				{
					case BuildMessageType.Error:
					// Internal compiler errors are reported as ordinary errors so the output
					// window counts them as failures.
					case BuildMessageType.InternalCompilerError:
						return "error";
					case BuildMessageType.Warning:
						return "warning";
					case BuildMessageType.Note:
						return "note";
					case BuildMessageType.InclusionPoint:
						return "inclusion";
					default:
						return "info";
				}
			}
		}

		/// <summary>
		/// Creates a simple warning message from a text.
		/// </summary>
		/// <param name="line"></param>
		/// <returns></returns>
		public static ParsedBuildMessage MakeWarning(string line)
		{
			// OriginalLine gets a "Warning " prefix so the text still reads as a warning if shown
			// as-is.
			return new ParsedBuildMessage() { Type = BuildMessageType.Warning, Message = line, OriginalLine = "Warning " + line };
		}
    }
}
