namespace ZalmeZa
{
	/// <summary>
	/// One edit of a text buffer: the text between Start and OldEnd was replaced by text that now
	/// ends at NewEnd. Everything that keeps positions in the buffer is shifted through it.
	/// </summary>
	public struct TextChange
	{
		/// <summary>
		/// How an edit changed the number of lines, as seen by line-based trackers.
		/// </summary>
		public enum LineChangeKind
		{
			/// <summary>The edit stayed within its lines; no line moved.</summary>
			None,
			/// <summary>Count lines were added after Line.</summary>
			LinesInserted,
			/// <summary>Count lines after Line were removed.</summary>
			LinesRemoved,
		}

		public readonly SourceCoordinates Start;
		public readonly SourceCoordinates OldEnd;
		public readonly SourceCoordinates NewEnd;

		public TextChange(SourceCoordinates start, SourceCoordinates oldEnd, SourceCoordinates newEnd)
		{
			Start = start;
			OldEnd = oldEnd;
			NewEnd = newEnd;
		}

		/// <summary>
		/// The end of the replaced text before the edit (the same as OldEnd).
		/// </summary>
		public SourceCoordinates End { get { return OldEnd; } }

		/// <summary>
		/// True when the replaced text and the new text both lie on the line where the edit starts.
		/// </summary>
		public bool IsSingleLine()
		{
			return OldEnd.Line == Start.Line && NewEnd.Line == Start.Line;
		}

		/// <summary>
		/// The span the edit replaced, in coordinates from before the edit.
		/// </summary>
		public SourceRange GetOldSpan()
		{
			return new SourceRange(Start, OldEnd);
		}

		public LineChangeKind Kind
		{
			get
			{
				if (NewEnd.Line > OldEnd.Line)
					return LineChangeKind.LinesInserted;
				if (NewEnd.Line < OldEnd.Line)
					return LineChangeKind.LinesRemoved;
				return LineChangeKind.None;
			}
		}

		/// <summary>
		/// The line where the edit starts; inserted or removed lines follow it.
		/// </summary>
		public int Line { get { return Start.Line; } }

		/// <summary>
		/// The number of lines added or removed.
		/// </summary>
		public int Count { get { return System.Math.Abs(NewEnd.Line - OldEnd.Line); } }

		public override string ToString()
		{
			return Start.ShortForm + ", [" + OldEnd.ShortForm + " -> " + NewEnd.ShortForm + "]";
		}
	}
}
