using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

/// <summary>
/// Builds the text of a generated CMake script line by line: commands are indented by the
/// nesting of the blocks they are written in, functions are opened by CommentBlock and closed when
/// the returned object is disposed, and the text is written out at the end (with the generated-file
/// header first).
/// </summary>
internal class CMakeFileGenerator
{
	const string IndentUnit = "\t";

	readonly List<string> _Lines = new List<string>();
	int _IndentLevel;

	/// <summary>The lines written so far.</summary>
	public IReadOnlyList<string> Lines => _Lines;

	/// <summary>Writes <paramref name="text"/> as one line at the current indentation.</summary>
	protected void AddLine(string text)
	{
		var sb = new StringBuilder();
		for (int i = 0; i < _IndentLevel; i++)
			sb.Append(IndentUnit);
		sb.Append(text);
		_Lines.Add(sb.ToString());
	}

	/// <summary>Writes the command <paramref name="command"/> with its arguments: "command(arguments)".</summary>
	protected void AddLine(string command, string arguments)
	{
		AddLine(command + "(" + (arguments ?? "") + ")");
	}

	protected void AddNewLine()
	{
		_Lines.Add("");
	}

	/// <summary>Indents the lines written until the returned object is disposed by one more level.</summary>
	protected IDisposable AddIndent()
	{
		_IndentLevel++;
		return new BlockEnd(() => _IndentLevel--);
	}

	/// <summary>
	/// Opens "function(name parameters)" and indents its body; disposing the returned object writes
	/// "endfunction()".
	/// </summary>
	protected IDisposable CommentBlock(string functionName, string parameters)
	{
		AddLine("function", string.IsNullOrEmpty(parameters) ? functionName : functionName + " " + parameters);
		_IndentLevel++;
		return new BlockEnd(() =>
		{
			_IndentLevel--;
			AddLine("endfunction", "");
		});
	}

	/// <summary>
	/// Opens "if(condition)" and indents its body; disposing the returned object writes "endif()".
	/// </summary>
	protected IDisposable AddConditionalBlock(string condition)
	{
		AddLine("if", condition);
		_IndentLevel++;
		return new BlockEnd(() =>
		{
			_IndentLevel--;
			AddLine("endif", "");
		});
	}

	/// <summary>Writes the script to <paramref name="path"/>, starting with the generated-file header.</summary>
	protected void WriteToFile(string path)
	{
		var text = new StringBuilder();
		text.Append(CMakeWriterBase.GeneratedHeader).Append("\n");
		foreach (var line in _Lines)
			text.Append(line).Append("\n");
		File.WriteAllText(path, text.ToString());
	}

	sealed class BlockEnd : IDisposable
	{
		Action _OnEnd;

		public BlockEnd(Action onEnd)
		{
			_OnEnd = onEnd;
		}

		public void Dispose()
		{
			var onEnd = _OnEnd;
			_OnEnd = null;
			onEnd?.Invoke();
		}
	}
}
