using System.Linq;
using BSPEngine;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// Resolves the debug interface devices (probes) plugged into this machine that a debug
	/// method can work through, for the start of a debug session or a connection test.
	/// </summary>
	public static class DebugStateHelper
	{
		/// <summary>
		/// The project's "check interface drivers" setting, handed through the check so that a
		/// check that turns it off (or on) is written back to the project.
		/// </summary>
		public class DriverCheckState
		{
			public bool Timestamp;
		}

		/// <summary>
		/// The devices of the interfaces the method supports that are found on this machine
		/// (rescanning the USB devices when asked to).
		/// </summary>
		public static DebugInterfaceStateSnapshot ResolveDevices(ConfiguredDebugMethod method, DriverCheckState driverCheck, bool rescan)
		{
			var list = new KnownDeviceList();
			if (method != null)
				list.Register(method, method);
			if (list.IsEmpty)
				return new DebugInterfaceStateSnapshot { Devices = new KnownInterfaceInstance[0] };
			return new DebugInterfaceStateSnapshot { Devices = list.FindInterfaces(rescan, false).ToArray() };
		}

		/// <summary>
		/// Resolves the devices like ResolveDevices. With the driver check on, a method that works
		/// through USB interfaces but finds none of them plugged in (or usable with the installed
		/// drivers) is reported in the log, so the failing start that follows can be traced back.
		/// </summary>
		public static DebugInterfaceStateSnapshot CheckAndFixResolvedInterfaceDevices(ConfiguredDebugMethod method, DriverCheckState driverCheck, bool rescan)
		{
			var result = ResolveDevices(method, driverCheck, rescan);
			bool hasInterfaces = (method?.Method?.SupportedInterfaces?.Length ?? 0) > 0;
			if (driverCheck != null && driverCheck.Timestamp && hasInterfaces && result.Devices.Length == 0)
				Logger.Instance.Trace("No debug interface device for " + (method.Method.UserFriendlyName ?? method.Method.ID) + " was found on this machine. Please check that it is plugged in and that its USB driver is installed.");
			return result;
		}
	}
}
