using BSPEngine;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// A device offered by the MCU selector: one MCU of an installed board support package.
	/// </summary>
	public class MCUInstance
	{
		public readonly LoadedBSP.LoadedMCU MCU;

		public MCUInstance(LoadedBSP.LoadedMCU mcu)
		{
			MCU = mcu;
		}

		/// <summary>The device ID, as settings store it.</summary>
		public string ID => MCU?.ExpandedMCU?.ID ?? MCU?.MCU?.ID;

		/// <summary>The device's name as shown to the user.</summary>
		public string Name => MCU?.ExpandedMCU?.UserFriendlyName ?? MCU?.MCU?.UserFriendlyName ?? ID;

		/// <summary>The board support package the device comes from.</summary>
		public string BSPName => MCU?.BSP?.BSP?.PackageDescription ?? MCU?.BSP?.BSP?.PackageID;

		public override string ToString() => Name;
	}
}
