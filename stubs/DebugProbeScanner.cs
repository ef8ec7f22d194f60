// Stand-in for the machine's debug-probe detection: the USB device layer that recognizes the
// probes plugged into the machine by the probe vendors' identification tables. That device layer
// is not part of this tree, so this stand-in finds no probes.
using System.Collections.Generic;
using BSPEngine;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// A debug probe found on the machine: its USB device, the interface it is, its serial port.
	/// </summary>
	public struct DetectedProbe
	{
		public USBDeviceReference Device;
		public string InterfaceID;
		public string COMPortNumber;
	}

	public static class DebugProbeScanner
	{
		public static IEnumerable<DetectedProbe> Scan(bool rescan) => new DetectedProbe[0];
	}
}
