using System;

/// <summary>
/// An object shown in a property window that applies its edited values as one change: the
/// window opens a commit scope, writes the values, and disposing the scope applies them.
/// </summary>
public interface IObjectCommitter
{
	IDisposable CreateCommitScope();
}
