namespace BSPEngine
{
	/// <summary>
	/// A USB device as the host knows it; a reference kept in settings may have only the serial
	/// number.
	/// </summary>
	public struct USBDeviceReference
	{
		public string InstanceID;
		public string SerialNumber;
	}
}
