using System;
using System.Threading;

namespace VisualGDB.GUI.AdvancedAnalysis.LiveWatch
{
	/// <summary>
	/// A value breakpoint set on a Live Watch node; disposing the handle removes the breakpoint
	/// (once, whichever thread disposes it).
	/// </summary>
	public class BreakpointHandle : IDisposable
	{
		Action _Remove;

		public BreakpointHandle(Action remove)
		{
			_Remove = remove;
		}

		public void Dispose()
		{
			Interlocked.Exchange(ref _Remove, null)?.Invoke();
		}
	}
}
