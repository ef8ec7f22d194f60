namespace VisualTTY
{
	/// <summary>
	/// A place in a text control's text: line and column from 0, or no place at all (Defined
	/// false), as a search that found nothing gives.
	/// </summary>
	public struct TextPos
	{
		public readonly int Line;
		public readonly int Column;
		public readonly bool Defined;

		public TextPos(int line, int column)
		{
			Line = line;
			Column = column;
			Defined = true;
		}

		public static readonly TextPos Undefined = default(TextPos);

		public static bool operator <(TextPos left, TextPos right) => left.Line == right.Line ? left.Column < right.Column : left.Line < right.Line;

		public static bool operator >(TextPos left, TextPos right) => right < left;

		public override string ToString() => Defined ? $"{Line + 1}:{Column + 1}" : "(none)";
	}
}
