using System.Collections.Generic;

/// <summary>
/// A declaration with a braced initializer ("int values[] = { ... };", "Point p{ 1, 2 };"): its
/// tokens and the braces of the initializer (Close is invalid while it is not closed in the text
/// read).
/// </summary>
internal class BodyDeclaration : FormattableStatement.Declaration
{
	public CodeModel.CodeNode Open;
	public CodeModel.CodeNode Close;

	public BodyDeclaration(List<CodeModel.CodeNode> tokens, CodeModel.CodeNode open, CodeModel.CodeNode close)
		: base(tokens)
	{
		Open = open;
		Close = close;
	}
}
