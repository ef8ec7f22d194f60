using System.Collections.Generic;
using CppEngine.Statements;

/// <summary>
/// The definition of a function (or of a constructor with its member initializers): its head
/// up to the body and the body.
/// </summary>
internal class FunctionStatement : FormattableStatement
{
	public readonly List<CodeModel.CodeNode> Header;
	public StatementBody Body;

	public FunctionStatement(List<CodeModel.CodeNode> header, StatementBody body)
	{
		Header = header;
		Body = body;
	}

	public override CodeModel.CodeNode GetFirstNode() => Header.Count > 0 ? Header[0] : Body?.Open ?? default(CodeModel.CodeNode);

	public override CodeModel.CodeNode GetLastNode() => Body?.GetLastNode() ?? (Header.Count > 0 ? Header[Header.Count - 1] : default(CodeModel.CodeNode));

	public override IEnumerable<FormattableStatement> GetChildren()
	{
		if (Body != null)
			yield return Body;
	}

	public override void Format(StatementFormattingSettings settings, int level, FormatVisitor visitor)
	{
		FormatHeaderAndBody(Header, Body, settings.NewLines.Functions, settings.NewLines.NewFunctions, settings, level, visitor);
	}
}
