/*
 * A disposable debug session that also exposes a project context.
 */
using System;

internal interface IProjectSource : IDebugSession2, IDisposable
{
	ProjectContext4 Project { get; }
}
