/*
 * Wraps one parsed span of a compiled unit together with its terminal, its lexeme and its start
 * and end source coordinates. Start and End begin invalid and are public fields that are set after
 * construction, so IsValid and Range mean something only once both are assigned. IsLeaf sorts the
 * lexeme's token type into leaf tokens and composite structures, and Contains tests a line against
 * the span's first and last lines.
 */
using ZalmeZa;

public class Segment
{
	public readonly CompiledUnit.Terminal Source;
	public readonly CompiledUnit.ParserTables.Rule2 Span;
	public readonly CompiledUnit.Lexeme Info;
	public bool IsValid { get { return Start.Valid && End.Valid; } }
	public TextRange Range { get { return new TextRange(Start, End); } }
	public LanguageTokenType Kind { get { return Info.TokenType; } }
	/// <summary>
	/// Only the listed token kinds count as leaves; composite kinds, and any kind not named here,
	/// fall through to false.
	/// </summary>
	public bool IsLeaf
	{
		get
		{
			switch (this.Kind)
			{
				case LanguageTokenType.Identifier:
				case LanguageTokenType.Number:
				case LanguageTokenType.String:
				case LanguageTokenType.Character:
				case LanguageTokenType.Keyword:
				case LanguageTokenType.Operator:
				case LanguageTokenType.Comment:
				case LanguageTokenType.Preprocessor:
				case LanguageTokenType.Label:
				case LanguageTokenType.Register:
				case LanguageTokenType.Directive:
				case LanguageTokenType.Symbol:
				case LanguageTokenType.HexNumber:
				case LanguageTokenType.FloatNumber:
				case LanguageTokenType.Macro:
					return true;
				case LanguageTokenType.Block:
				case LanguageTokenType.Group:
				case LanguageTokenType.Expression:
				case LanguageTokenType.Statement:
				case LanguageTokenType.Declaration:
				case LanguageTokenType.List:
				case LanguageTokenType.Argument:
				case LanguageTokenType.Parameter:
				case LanguageTokenType.Section:
				case LanguageTokenType.Scope:
					break;
				default:
					break;
			}
			return false;
		}
	}
	public SourceCoordinates Start = SourceCoordinates.Invalid;
	public SourceCoordinates End = SourceCoordinates.Invalid;
	public Segment(CompiledUnit.Terminal source, CompiledUnit.ParserTables.Rule2 span, CompiledUnit.Lexeme info)
	{
		this.Source = source;
		this.Span = span;
		this.Info = info;
	}
	/// <summary>
	/// Looks up both the terminal and the lexeme by the span's Index, so they come from the same
	/// entry of the unit.
	/// </summary>
	public Segment(CompiledUnit unit, CompiledUnit.ParserTables.Rule2 span)
		: this(unit.GetTerminal(span.Index), span, unit.GetLexeme(span.Index))
	{
	}
	public override string ToString()
	{
		return string.Format("{0} => ({1} .. {2})", Source.Name, Start, End);
	}
	public bool Contains(int line)
	{
		return line >= Span.FirstLine && line <= Span.LastLine;
	}
}
