using System;
using System.Threading;

/// <summary>
/// A completion popup that a member list opened on its own; disposing it closes the popup (once).
/// </summary>
public class CompletionHandle : IDisposable
{
	Action m_Close;

	public CompletionHandle(Action close)
	{
		m_Close = close;
	}

	/// <summary>True until the popup is closed.</summary>
	public bool IsOpen => m_Close != null;

	public void Dispose()
	{
		Interlocked.Exchange(ref m_Close, null)?.Invoke();
	}
}
