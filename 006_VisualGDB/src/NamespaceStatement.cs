/*
 * Parses a "namespace" keyword, an optional name declarator unless "{" follows straight away, and
 * then a block. Any failure returns null. Format hands the block to FormatContents with
 * NewNamespaces or Namespaces, chosen by editor.d_2, and indents its contents only when
 * IndentNamespaceContents is set.
 */
using System.Collections.Generic;
using CppEngine.Statements;

public class NamespaceStatement: Statement
{
	public NamespaceStatement(TokenTypes.Token keyword, Declarator name, BlockStatement body)
	{
		this.keyword = keyword;
		this.name = name;
		this.body = body;
	}

	internal static NamespaceStatement Parse(StatementReader s)
	{
		if(s.r.g != "namespace")
			throw new ParseException(s.r, "Expected a 'namespace' keyword");

		var keyword = s.r;

		if(!s.n())
			return null;

		Declarator name = null;

		// An anonymous namespace goes straight to the block and leaves name null.
		if(s.r.g != "{")
		{
			name = Declarator.c(s, Declarator.g.h);

			if(name == null)
				return null;
		}

		var body = BlockStatement.Parse(s);

		if(body == null)
			return null;

		return new NamespaceStatement(keyword, name, body);
	}

	public override TokenTypes.Token StartToken { get { return keyword; } }

	public override TokenTypes.Token EndToken { get { return body.EndToken; } }

	public override IEnumerable<Statement> GetChildren()
	{
		yield return body;
	}

	/// <summary>
	/// The name declarator is not formatted here. Only the base formatting and the block are
	/// affected.
	/// </summary>
	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		base.Format(formattingSettings, currentLevel, editor);

		if(body != null)
		{
			bool useFunctionFormattingStyle = editor.d_2 == LineMode.g;
			var indentationCorrection = formattingSettings.Indentation.IndentNamespaceContents? 1: 0;

			body.FormatContents(	formattingSettings, 
							currentLevel, 
							editor, 
							(useFunctionFormattingStyle? formattingSettings.NewLines.NewNamespaces: formattingSettings.NewLines.Namespaces),
							indentationCorrection);
		}
	}

	TokenTypes.Token keyword;
	Declarator name;
	BlockStatement body;
}
