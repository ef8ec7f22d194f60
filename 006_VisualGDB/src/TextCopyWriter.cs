using System;
using System.Text;

/// <summary>
/// Builds the text copied from a tree: one line per item, each indented by a tab per open Indent
/// scope, so the text keeps the tree's depth.
/// </summary>
public class TextCopyWriter
{
	readonly StringBuilder _Text = new StringBuilder();
	int _Depth;

	public void WriteLine(string line)
	{
		_Text.Append('\t', _Depth).AppendLine(line);
	}

	/// <summary>
	/// Lines written until the returned scope is disposed go one level deeper.
	/// </summary>
	public IDisposable Indent()
	{
		_Depth++;
		return new IndentScope(this);
	}

	public string GetText()
	{
		return _Text.ToString();
	}

	class IndentScope : IDisposable
	{
		TextCopyWriter _Writer;

		public IndentScope(TextCopyWriter writer)
		{
			_Writer = writer;
		}

		public void Dispose()
		{
			// A second Dispose does not unindent again.
			if (_Writer != null)
				_Writer._Depth--;
			_Writer = null;
		}
	}
}
