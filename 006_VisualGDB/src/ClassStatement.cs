/*
 * Parses and formats typedef and enum declarations. TypedefStatement.Parse consumes "typedef" and
 * dispatches on the next token: "class", "struct" and "union" go to ClassStatement.g, "enum" goes
 * to EnumStatement.Parse, and anything else goes to HeaderStatement.Parse. The result is wrapped
 * as the single child. EnumStatement keeps its keyword, name, an optional brace body, an optional
 * trailing declarator and a terminator, and formats its body through BraceInitializer.FormatItems.
 */
using System.Collections.Generic;
using CppEngine.Statements;

public class TypedefStatement: Statement
{
	public TypedefStatement(TokenTypes.Token keyword, Statement inner)
	{
		this.keyword = keyword;
		this.inner = inner;
	}

	/// <summary>
	/// Throws unless the token is "typedef". It returns null if s.n() fails or if the inner
	/// statement fails to parse.
	/// </summary>
	internal static TypedefStatement Parse(StatementReader s)
	{
		if(s.r.g != "typedef")
			throw new ParseException(s.r, "Expected a 'typedef' keyword");
			
		var keyword = s.r;

		if(!s.n())
			return null;

		Statement si;

		switch(s.r.g)
		{
		case "class":
		case "struct":
		case "union":
			si = ClassStatement.g(s);
			break;

		case "enum":
			si = EnumStatement.Parse(s);
			break;

		default:
			si = HeaderStatement.Parse(s);
			break;
		}

		if(si == null)
			return null;

		return new TypedefStatement(keyword, si);
	}

	public override TokenTypes.Token StartToken { get { return keyword; } }

	public override TokenTypes.Token EndToken { get { return inner.EndToken; } }

	public override IEnumerable<Statement> GetChildren()
	{
		yield return inner;
	}

	/// <summary>
	/// The inner statement moves one extra level, for example from 1 to 2, only when its start
	/// token's e is a different object from the keyword's e.
	/// </summary>
	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		base.Format(formattingSettings, currentLevel, editor);

		if(inner != null)
		{
			int correction = ReferenceEquals(inner.StartToken.e, keyword.e)? 0: 1;
			inner.Format(formattingSettings, currentLevel + correction, editor);
		}
	}

	TokenTypes.Token keyword;
	Statement inner;
}

public class EnumStatement: Statement
{
	public EnumStatement(TokenTypes.Token keyword, 
							Declarator name, 
							BraceInitializer body,
							Declarator baseType,
							TokenTypes.Token terminator)
	{
		this.keyword = keyword;
		this.name = name;
		this.body = body;
		this.baseType = baseType;
		this.terminator = terminator;
	}

	public override TokenTypes.Token StartToken
	{
		get 
		{
			return keyword;
		}
	}

	public override TokenTypes.Token EndToken
	{
		get 
		{
			return terminator;
		}
	}

	public override IEnumerable<Statement> GetChildren()
	{
		yield break;
	}

	/// <summary>
	/// After the keyword, a "class" token is skipped when s.h is false. Then the name is parsed,
	/// then an optional "{" body. Any token other than ";" starts a further declarator parsed after
	/// the body. Whatever token comes next is stored as the terminator and passed over with s.n().
	/// </summary>
	internal static EnumStatement Parse(StatementReader s)
	{
		var keyword = s.r;

		if(!s.n())
			return null;

		if(s.r.g == "class" && !s.h)
		{
			if(!s.n())
				return null;
		}

		var name = Declarator.c(s, Declarator.g.c | Declarator.g.h);

		if(name == null)
			return null;

		BraceInitializer body = null;

		if(s.r.g == "{")
		{
			body = BraceInitializer.ParseBraceInitializer(default(TokenTypes.Token), s);

			if(body == null)
				return null;
		}

		Declarator baseType = null;

		if(s.r.g != ";")
		{
			baseType = Declarator.c(s, Declarator.g.c);

			if(baseType == null)
				return null;
		}

		var terminator = s.r;
		s.n();

		return new EnumStatement(keyword, name, body, baseType, terminator);
	}

	/// <summary>
	/// Body items use NewTypes or Types depending on editor.d_2, aligned by EnumValueAlignment. The
	/// trailing declarator is formatted after the body at the same level.
	/// </summary>
	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		base.Format(formattingSettings, currentLevel, editor);
		
		if(body != null)
		{
			var linebreaks = editor.d_2 == LineMode.g? formattingSettings.NewLines.NewTypes: formattingSettings.NewLines.Types;

			body.FormatItems(this, formattingSettings, null, currentLevel, editor, formattingSettings.Spacing.EnumValueAlignment, linebreaks);
		}

		if(baseType != null)
			baseType.c_2(this, null, formattingSettings, currentLevel, editor);
	}

	TokenTypes.Token keyword;
	Declarator name;
	BraceInitializer body;
	Declarator baseType;
	TokenTypes.Token terminator;
}
