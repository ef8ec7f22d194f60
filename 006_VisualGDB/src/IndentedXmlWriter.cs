using System;
using System.Text;

/// <summary>
/// Collects the lines of a small XML (MSBuild props/cmake) file, each indented by the current
/// nesting level. ToString() returns the whole text; Dispose releases the collected text.
/// </summary>
public class IndentedXmlWriter : IDisposable
{
	readonly StringBuilder _Text = new StringBuilder();
	int _Indent;

	public void Write(string line)
	{
		_Text.Append('\t', _Indent);
		_Text.Append(line);
		_Text.Append("\r\n");
	}

	public void IncreaseIndent() => _Indent++;

	public void DecreaseIndent()
	{
		if (_Indent > 0)
			_Indent--;
	}

	public override string ToString() => _Text.ToString();

	public void Dispose()
	{
		_Text.Clear();
		_Indent = 0;
	}
}
