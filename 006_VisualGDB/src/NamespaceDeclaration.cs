/*
 * Parses a C++ namespace declaration into a statement node: the keyword, an optional name
 * expression, then a braced body. When formatting, it passes the body's layout to the body's own
 * statement formatter.
 */
using System;
using System.Collections.Generic;
using GalleRio.CppEngine;
using MeldeTia.Tools;

public partial class NamespaceDeclaration:Statement2
{
	TokenTypes.Token startToken;
	ExpressionPart nameExpression;
	BlockStatement body;
	public NamespaceDeclaration(TokenTypes.Token b,ExpressionPart c,BlockStatement a)
	{
		this.startToken=b;
		this.nameExpression=c;
		body=a;
	}
	internal static NamespaceDeclaration Parse(StatementReader a)
	{
		if(a.CurrentToken.Text!="namespace")
			throw new ParseException(a.CurrentToken,"Expected a 'namespace' keyword");
		TokenTypes.Token t=a.CurrentToken;
		if(!a.Advance())
			return null;
		ExpressionPart ae=null;
		// A name is parsed only when the keyword is not followed directly by an opening brace, so
		// an anonymous namespace ("namespace {") leaves the name null.
		if(a.CurrentToken.Text!="{")
		{
			ae=ExpressionPart.ParseUntil(a,ExpressionPart.StopTokens.OpenBrace);
			if(ae==null)
				return null;
		}
		BlockStatement am=BlockStatement.Parse(a);
		// Any failed step returns null instead of throwing, so callers must check the result.
		if(am==null)
			return null;
		return new NamespaceDeclaration(t,ae,am);
	}
	public override TokenTypes.Token StartToken
	{
		get
		{
			return startToken;
		}
	}
	public override TokenTypes.Token EndToken
	{
		get
		{
			return body.StartToken;
		}
	}
	public override IEnumerable<Statement2> GetChildren()
	{
		yield return body;
	}
	public override void Format(CppEngine.Statements.StatementFormattingSettings b,int a,IWatchEditor c)
	{
		base.Format(b,a,c);
		if(body!=null)
		{
			var t=c.Layout==StepKind3.Out;
			// Namespace contents are indented by one level only when IndentNamespaceContents is
			// set. The NewNamespaces line setting applies only when the editor's layout is Out.
			body.FormatStatements(b,a,c,t?b.NewLines.NewNamespaces:b.NewLines.Namespaces,b.Indentation.IndentNamespaceContents?1:0);
		}
	}
}
