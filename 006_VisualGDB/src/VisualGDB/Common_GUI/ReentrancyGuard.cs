using System;

namespace VisualGDB
{
	/// <summary>
	/// Breaks update loops between two objects that push changes to each other (e.g. a control
	/// and its controller): the code inside a scope runs only when no other scope of the same
	/// guard is open further up the stack.
	/// </summary>
	public class ReentrancyGuard
	{
		int _Depth;

		/// <summary>
		/// Opens a scope; its Entered flag is true only for the outermost scope.
		/// </summary>
		public ReentrancyScope Enter()
		{
			return new ReentrancyScope(this, _Depth++ == 0);
		}

		public sealed class ReentrancyScope : IDisposable
		{
			ReentrancyGuard _Guard;

			internal ReentrancyScope(ReentrancyGuard guard, bool entered)
			{
				_Guard = guard;
				Entered = entered;
			}

			/// <summary>
			/// True when this is the outermost scope of the guard, i.e. the guarded code may run.
			/// </summary>
			public bool Entered { get; }

			public void Dispose()
			{
				if (_Guard != null)
				{
					_Guard._Depth--;
					_Guard = null;
				}
			}
		}
	}
}
