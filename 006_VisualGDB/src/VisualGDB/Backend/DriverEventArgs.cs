using System;

namespace VisualGDB.Backend
{
	/// <summary>
	/// The driver of a session changed its state (was loaded, unloaded...).
	/// </summary>
	public class DriverEventArgs : EventArgs
	{
		public readonly DriverState NewState;

		public DriverEventArgs(DriverState newState)
		{
			NewState = newState;
		}
	}
}
