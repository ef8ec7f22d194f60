namespace BSPEngine
{
	/// <summary>
	/// A debug interface found on the host: the USB device (or COM port) it is reached through and
	/// the object it was registered with.
	/// </summary>
	public struct KnownInterfaceInstance
	{
		/// <summary>
		/// The kind of interface the device is; null when it is not known.
		/// </summary>
		public DebugInterfaceDescriptor Interface;
		public USBDeviceReference Device;
		public string COMPortNumber;
		public object Context;
	}
}
