/*
 * Parses and formats a template prefix. The prefix is a "template" keyword with an optional "<"
 * parameter expression, followed by a statement parsed by s.b1().
 */
using System.Collections.Generic;
using CppEngine.Statements;

public class TemplateStatement: Statement
{
	public TemplateStatement(TokenTypes.Token keyword, ExpressionNode parameters, Statement body)
	{
		this.keyword = keyword;
		this.parameters = parameters;
		this.body = body;
	}

	/// <summary>
	/// When s.z is false the keyword is not examined at all and the whole parse falls back to
	/// HeaderStatement.Parse. Otherwise a missing "template" token throws. A failed parameter list
	/// or body returns null.
	/// </summary>
	internal static Statement Parse(StatementReader s)
	{
		if(!s.z)
			return HeaderStatement.Parse(s);

		if(s.r.g != "template")
			throw new ParseException(s.r, "Expected a 'template' keyword");

		var keyword = s.r;

		if(!s.n())
			return null;

		ExpressionNode parameters = null;

		if(s.r.g == "<")
		{
			parameters = ExpressionNode.g(s, TemplateScope.b);

			if(parameters == null)
				return null;
		}

		var body = s.b1();

		if(body == null)
			return null;

		return new TemplateStatement(keyword, parameters, body);
	}

	public override TokenTypes.Token StartToken { get { return keyword; } }

	public override TokenTypes.Token EndToken { get { return body.EndToken; } }

	public override IEnumerable<Statement> GetChildren()
	{
		yield return body;
	}

	/// <summary>
	/// The body moves one level deeper when it starts on a different e than the keyword and
	/// DoNotIndentTemplateContents is off. The parameters are formatted afterwards, at that
	/// possibly increased level.
	/// </summary>
	public override void Format(StatementFormattingSettings formattingSettings, int currentLevel, FormatWriter editor)
	{
		base.Format(formattingSettings, currentLevel, editor);

		if(body != null)
		{
			if(!ReferenceEquals(body.StartToken.e, keyword.e) && !formattingSettings.Indentation.DoNotIndentTemplateContents)
				currentLevel++;

			body.Format(formattingSettings, currentLevel, editor);
		}

		if(parameters != null)
			parameters.c_2(this, null, formattingSettings, currentLevel, editor);
	}

	TokenTypes.Token keyword;
	ExpressionNode parameters;
	Statement body;
}
