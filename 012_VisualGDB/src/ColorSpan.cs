/// <summary>
/// One coloured token of a source line as the tokenizer reports it: its character range, colour
/// attribute, token number, editor triggers and kind. Start, End and Attribute are the colorizer's
/// names for StartIndex, EndIndex and Color, d the language extension's name for Trigger;
/// EndIndex is inclusive.
/// </summary>
public class ColorSpan
{
	public int StartIndex;
	public int EndIndex;
	public uint Color;
	public int Token;
	public FilterState Trigger;
	public TokenKind Type;

	public int Start
	{
		get { return StartIndex; }
		set { StartIndex = value; }
	}

	public int End
	{
		get { return EndIndex; }
		set { EndIndex = value; }
	}

	/// <summary>The completion trigger, as the language extension names it.</summary>
	public FilterState d
	{
		get { return Trigger; }
		set { Trigger = value; }
	}

	public uint Attribute
	{
		get { return Color; }
		set { Color = value; }
	}

	/// <summary>The engine tokenizer's token as a coloured span: its modifier bits are the trigger bits, and End is inclusive.</summary>
	public static explicit operator ColorSpan(Token token)
	{
		return new ColorSpan { StartIndex = token.Start, EndIndex = token.Start + token.Length - 1, Color = token.Color, Trigger = (FilterState)(int)token.Modifiers, Type = token.Kind };
	}

	/// <summary>The span as the engine's token on the given line (the inverse of the conversion above).</summary>
	public Token ToToken(int line)
	{
		return new Token { Start = StartIndex, Length = EndIndex - StartIndex + 1, Line = line, Color = Color, Modifiers = (TokenModifiers)(int)Trigger, Kind = Type };
	}

	public override string ToString()
	{
		return string.Format("[{0}..{1}] {2} ({3})", StartIndex, EndIndex, Type, Color);
	}
}
