/// <summary>
/// Base of a parameter help session: the overloads shown for a call and where the call is.
/// </summary>
public abstract class SignatureHelpBase
{
	public readonly ArgumentHintResult.Entry[] Signatures;
	public readonly int CurrentParameter;
	/// <summary>The text of the line the call is on.</summary>
	public readonly string Text;
	/// <summary>The change number of the buffer the help was computed for.</summary>
	public readonly int ChangeNumber;
	/// <summary>The position (offset) of the call's opening parenthesis.</summary>
	public readonly int Position;

	/// <summary>The kind of bracket that opens the argument list.</summary>
	public enum BracketType
	{
		Parenthesis,
		Angle,
	}

	/// <summary>A 1-based line and column.</summary>
	public struct BracketPosition
	{
		public int Line;
		public int Column;
	}

	/// <summary>Where the bracket that opens the argument list is.</summary>
	protected readonly BracketPosition OpenBracket;
	protected readonly BracketType BracketKind;
	int _CurrentParameter;

	protected SignatureHelpBase(MethodTipInfo tip, string text, int changeNumber, int position)
	{
		Signatures = tip?.Methods;
		CurrentParameter = tip?.CurrentParameter ?? 0;
		Text = text;
		ChangeNumber = changeNumber;
		Position = position;
		_CurrentParameter = CurrentParameter;
		OpenBracket = new BracketPosition { Line = tip?.OpenBracketLine ?? 0, Column = tip?.OpenBracketColumn ?? 0 };
		BracketKind = tip != null && tip.IsTemplateArgumentList ? BracketType.Angle : BracketType.Parenthesis;
	}

	/// <summary>The index of the argument the caret is in now.</summary>
	protected int GetCurrentParameter()
	{
		return _CurrentParameter;
	}

	/// <summary>
	/// Follows the caret through the argument list after an edit: text is the line the call is
	/// on, caret the caret's offset in it. The current argument is the number of commas between
	/// the opening bracket (at Position) and the caret, outside nested brackets, strings, character
	/// literals and comments (as the classifier tells them). False when the caret has left the
	/// list (before its bracket, or past the bracket that closes it).
	/// </summary>
	protected bool Advance(int caret, int changeNumber, string text, object context, CharClassifier classifier)
	{
		if (text == null || Position < 0 || Position >= text.Length || caret <= Position)
			return false;
		var skip = new bool[text.Length];
		if (classifier != null)
		{
			var state = default(CharClassifier.KeywordCategory);
			foreach (var match in classifier.Tokenize(text, ref state, BracketKind == BracketType.Angle))
			{
				switch (match.Category)
				{
					case CharClassifier.KeywordCategory.String:
					case CharClassifier.KeywordCategory.Character:
					case CharClassifier.KeywordCategory.MultiLineString:
					case CharClassifier.KeywordCategory.FirstRawString:
					case CharClassifier.KeywordCategory.LastRawString:
					case CharClassifier.KeywordCategory.Comment:
					case CharClassifier.KeywordCategory.BlockComment:
					case CharClassifier.KeywordCategory.DocComment:
						break;
					default:
						continue;
				}
				for (int i = System.Math.Max(0, match.Start); i < System.Math.Min(text.Length, match.End); i++)
					skip[i] = true;
			}
		}
		int depth = 0, commas = 0;
		for (int i = Position + 1; i < System.Math.Min(caret, text.Length); i++)
		{
			if (skip[i])
				continue;
			char ch = text[i];
			if (ch == '(' || ch == '[' || ch == '{' || (ch == '<' && BracketKind == BracketType.Angle))
				depth++;
			else if (ch == ')' || ch == ']' || ch == '}' || (ch == '>' && BracketKind == BracketType.Angle))
			{
				if (depth == 0)
					return false;
				depth--;
			}
			else if (ch == ',' && depth == 0)
				commas++;
		}
		_CurrentParameter = commas;
		return true;
	}
}
