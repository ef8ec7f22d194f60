namespace BSPEngine
{
	/// <summary>
	/// The settings an MCU needs for the Keil compilers: the CPU type (an ID of KeilCPUTypes.xml) and
	/// the entry point.
	/// </summary>
	public class KeilExtension
	{
		public string CPUType;
		public string EntryPoint;
		public string FirstSymbol;
	}
}
