using System;

/// <summary>
/// An output pane opened for one job: lines are written to it, Flush pushes out what is
/// buffered, and disposing it lets the pane go.
/// </summary>
public interface IScopedLog : IDisposable
{
	void Write(string line);
	void Flush();
}
