namespace BSPEngine
{
	/// <summary>
	/// The debug interface devices resolved for a debug session when it starts.
	/// </summary>
	public struct DebugInterfaceStateSnapshot
	{
		public KnownInterfaceInstance[] Devices;
	}
}
