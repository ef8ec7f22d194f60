using System;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// Options of a live variable when it is created.
	/// </summary>
	[Flags]
	public enum LiveVariableFlags
	{
		None = 0,
		/// <summary>The variable is not polled until its SuspendUpdating is cleared.</summary>
		CreateSuspended = 1,
	}
}
