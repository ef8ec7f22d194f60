using System;
using System.Threading;

/// <summary>
/// Lets exactly one caller at a time run an initialization: TryEnter() hands out a token whose Entered is true
/// only for the caller that entered; a caller that comes in while another holds the gate (for
/// example re-entrantly from the initialization itself) gets a token with Entered false. Disposing the
/// entered token opens the gate again.
/// </summary>
internal class InitializationGate
{
	private int _Busy;

	public InitializationToken TryEnter()
	{
		bool entered = Interlocked.CompareExchange(ref _Busy, 1, 0) == 0;
		return new InitializationToken(this, entered);
	}

	public sealed class InitializationToken : IDisposable
	{
		private InitializationGate _Owner;

		/// <summary>True when this token holds the gate.</summary>
		public readonly bool Entered;

		internal InitializationToken(InitializationGate owner, bool entered)
		{
			_Owner = owner;
			Entered = entered;
		}

		public void Dispose()
		{
			var owner = Interlocked.Exchange(ref _Owner, null);
			if (owner != null && Entered)
				Interlocked.Exchange(ref owner._Busy, 0);
		}
	}
}
