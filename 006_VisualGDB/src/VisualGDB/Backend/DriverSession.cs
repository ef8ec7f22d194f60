using System;

namespace VisualGDB.Backend
{
	/// <summary>
	/// A debug session of a driver or kernel module whose loading it controls: the command that
	/// starts the driver, its state, and loading or unloading it on request.
	/// </summary>
	public interface DriverSession
	{
		bool SupportsDriverLifetimeControl { get; }
		string DriverStartCommand { get; }
		DriverState State { get; }
		event EventHandler<DriverEventArgs> OnDriverEvent;
		void LoadDriver();
		void UnloadDriver();
	}
}
