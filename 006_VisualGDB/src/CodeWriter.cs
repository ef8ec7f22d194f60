/*
 * Buffers log lines in memory, each prefixed with its key padded to 20 characters and an indent of
 * four spaces per open scope, then writes them all to a file.
 */
using System;
using System.Text;

public class CodeWriter : IProjectWriter
{
	StringBuilder b = new StringBuilder();
	public void Write(LogLevel2 key, string text)
	{
		b.Append(key.ToString().PadRight(20));
		b.Append(Indent); b.AppendLine(text);
	}
	int Level;
	string Indent { get { return new string(' ', Level * 4); } }
	/// <summary>
	/// Disposing the returned scope removes its indent level, so nested scopes stack.
	/// </summary>
	public IDisposable BeginScope() { return new IndentScope(this); }

	private class IndentScope : IDisposable
	{
		CodeWriter h;
		public IndentScope(CodeWriter h) { this.h = h; this.h.Level++; }
		public void Dispose() { this.h.Level--; }
	}
	public void SaveTo(string output) { System.IO.File.WriteAllText(output, b.ToString()); }
}
