namespace BSPEngine
{
	/// <summary>
	/// A device's register list, as the MCU definition file names it.
	/// </summary>
	public class MCUDefinition
	{
		public string MCUName;
		public HardwareRegisterSet[] RegisterSets;
	}
}
