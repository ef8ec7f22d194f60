namespace BSPEngine
{
	/// <summary>
	/// The faults of a device that a BSP lists (MCU.Bugs), so that new projects avoid them.
	/// </summary>
	public class MCUBugs
	{
		/// <summary>
		/// The device does not run code built without optimization: the Debug configurations of new
		/// projects get the smallest optimization level instead of none.
		/// </summary>
		public bool RequiresMinimalOptimization;
	}
}
