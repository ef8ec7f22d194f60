namespace BSPEngine
{
	/// <summary>
	/// A serial port of the machine: its name (COM3) and the device instance it belongs to, when
	/// known (that gives the USB serial number).
	/// </summary>
	public struct COMPortInfo
	{
		public string Port;
		public string InstanceID;

		public override string ToString() => Port;
	}
}
