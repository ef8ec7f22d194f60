using System.Collections.Generic;
using CppEngine.Statements;

/// <summary>
/// A statement behind a prefix that belongs to it (a "template &lt;...&gt;" head): the prefix
/// tokens and the statement they apply to (Inner).
/// </summary>
internal class WrappedStatement : FormattableStatement
{
	public readonly List<CodeModel.CodeNode> Prefix;
	public readonly FormattableStatement Inner;

	public WrappedStatement(List<CodeModel.CodeNode> prefix, FormattableStatement inner)
	{
		Prefix = prefix;
		Inner = inner;
	}

	public override CodeModel.CodeNode GetFirstNode() => Prefix.Count > 0 ? Prefix[0] : Inner?.GetFirstNode() ?? default(CodeModel.CodeNode);

	public override CodeModel.CodeNode GetLastNode() => Inner != null ? Inner.GetLastNode() : Prefix.Count > 0 ? Prefix[Prefix.Count - 1] : default(CodeModel.CodeNode);

	public override IEnumerable<FormattableStatement> GetChildren()
	{
		if (Inner != null)
			yield return Inner;
	}

	/// <summary>The prefix and the statement it applies to start at the same level.</summary>
	public override void Format(StatementFormattingSettings settings, int level, FormatVisitor visitor)
	{
		if (Prefix.Count > 0)
		{
			visitor.MarkLineOverride(Prefix[0], level);
			FormatContinuation(Prefix, 0, Prefix.Count, settings, level, visitor);
		}
		if (Inner != null)
		{
			visitor.MarkLineOverride(Inner.GetFirstNode(), level);
			Inner.Format(settings, level, visitor);
		}
	}
}
