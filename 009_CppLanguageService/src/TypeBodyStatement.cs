using System.Collections.Generic;
using CppEngine.Statements;

/// <summary>
/// The definition of a class, struct, union or enum: its head, its body and what follows the
/// closing brace (declarators and the ';', in Trailer).
/// </summary>
internal class TypeBodyStatement : FormattableStatement
{
	public readonly List<CodeModel.CodeNode> Header;
	public StatementBody Body;
	public readonly List<CodeModel.CodeNode> Trailer = new List<CodeModel.CodeNode>();

	public TypeBodyStatement(List<CodeModel.CodeNode> header, StatementBody body)
	{
		Header = header;
		Body = body;
	}

	public override CodeModel.CodeNode GetFirstNode() => Header.Count > 0 ? Header[0] : Body?.Open ?? default(CodeModel.CodeNode);

	public override CodeModel.CodeNode GetLastNode() => Trailer.Count > 0 ? Trailer[Trailer.Count - 1] : Body?.GetLastNode() ?? default(CodeModel.CodeNode);

	public override IEnumerable<FormattableStatement> GetChildren()
	{
		if (Body != null)
			yield return Body;
	}

	/// <summary>The members go one level in; access specifiers as IndentAccessSpecifiers asks.</summary>
	public override void Format(StatementFormattingSettings settings, int level, FormatVisitor visitor)
	{
		FormatHeaderAndBody(Header, Body, settings.NewLines.Types, settings.NewLines.NewTypes, settings, level, visitor);
		if (Body == null)
			return;
		if (Trailer.Count > 0)
			FormatContinuation(Trailer, 0, Trailer.Count, settings, level, visitor);
	}
}
