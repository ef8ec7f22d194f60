namespace BSPEngine
{
	/// <summary>
	/// A sample project shipped by the chip vendor with a BSP, with the frameworks and MCU
	/// settings it is configured for.
	/// </summary>
	public class VendorSample
	{
		public VendorSampleConfiguration Configuration;
	}
}
