/*
 * Represents a C/C++ typedef as a statement that wraps the declaration it names. Parse dispatches
 * on the keyword after typedef to the class/struct/union, enum or expression parser. DeclaredName
 * and children come from that target.
 */
using System.Collections.Generic;
using CppEngine.Statements;

public class TypedefDeclaration : Statement2
{
	public readonly TokenTypes.Token TypedefToken;
	public readonly Statement2 Target;

	public TypedefDeclaration(TokenTypes.Token typedefToken, Statement2 target)
	{
		TypedefToken = typedefToken;
		Target = target;
	}

	internal static TypedefDeclaration Parse(StatementReader reader)
	{
		// Throws if not positioned on typedef; returns null when no token follows or the target
		// fails to parse.
		if (reader.CurrentToken.Text != "typedef")
			throw new ParseException(reader.CurrentToken, "Expected a 'typedef' keyword");
		TokenTypes.Token typedef = reader.CurrentToken;
		if (!reader.Advance())
			return null;
		Statement2 target;
		switch (reader.CurrentToken.Text)
		{
			case "class":
			case "struct":
			case "union":
				target = TypeDeclaration.Parse(reader);
				break;
			case "enum":
				target = EnumDeclaration.Parse(reader);
				break;
			default:
				target = ExpressionStatement.Parse(reader);
				break;
		}
		if (target == null)
			return null;
		return new TypedefDeclaration(typedef, target);
	}

	public override TokenTypes.Token StartToken
	{
		get { return TypedefToken; }
	}

	public override TokenTypes.Token DeclaredName
	{
		get { return Target.DeclaredName; }
	}

	public override IEnumerable<Statement2> GetChildren()
	{
		yield return Target;
	}

	public override void Format(StatementFormattingSettings settings, int level, IWatchEditor editor)
	{
		base.Format(settings, level, editor);
		if (Target != null)
		{
			// The target gets one extra indent level when it starts on a different physical line
			// than the typedef keyword, compared by line object identity.
			if (!ReferenceEquals(Target.StartToken.PhysicalLine, TypedefToken.PhysicalLine))
				level++;
			Target.Format(settings, level, editor);
		}
	}
}
