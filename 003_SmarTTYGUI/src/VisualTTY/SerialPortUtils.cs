using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;

namespace VisualTTY
{
	/// <summary>
	/// Lists the serial ports of one device class (the Ports class for COM ports) through the
	/// Windows device manager, with their descriptions, COM numbers and device IDs. Where the
	/// device manager cannot be asked, the port names alone are listed.
	/// </summary>
	public class SerialPortUtils
	{
		/// <summary>One serial port.</summary>
		public struct Port : IEquatable<Port>
		{
			/// <summary>The device's description, such as "USB Serial Device".</summary>
			public string Name;
			/// <summary>n of COMn; 0 when the port is not named that way.</summary>
			public int Number;
			/// <summary>The device instance ID, such as USB\VID_0403&amp;PID_6001\A600ABCD.</summary>
			public string DeviceId;

			public bool Equals(Port other) => Name == other.Name && Number == other.Number && DeviceId == other.DeviceId;
			public override bool Equals(object obj) => obj is Port other && Equals(other);
			public override int GetHashCode() => (Name?.GetHashCode() ?? 0) ^ Number ^ (DeviceId?.GetHashCode() ?? 0);
			public override string ToString() => $"{Name} (COM{Number})";
		}

		static readonly Regex ComPortName = new Regex(@"^(.*?)\s*\(COM([0-9]+)\)\s*$", RegexOptions.IgnoreCase);

		readonly Guid _DeviceClass;

		public SerialPortUtils(Guid deviceClass)
		{
			_DeviceClass = deviceClass;
		}

		/// <summary>The ports of the device class, by COM number.</summary>
		public IEnumerable<Port> EnumeratePorts()
		{
			List<Port> ports;
			try
			{
				ports = QueryDeviceManager();
			}
			catch (Exception)
			{
				// No device manager to ask (another system, or WMI refused): the port names alone.
				ports = System.IO.Ports.SerialPort.GetPortNames().Select(n => new Port { Name = n, Number = ParseComNumber(n), DeviceId = n }).ToList();
			}
			return ports.OrderBy(p => p.Number).ThenBy(p => p.Name, StringComparer.InvariantCultureIgnoreCase);
		}

		List<Port> QueryDeviceManager()
		{
			var result = new List<Port>();
			string query = "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE ClassGuid = '{" + _DeviceClass.ToString() + "}'";
			using (var searcher = new ManagementObjectSearcher(query))
			using (var devices = searcher.Get())
			{
				foreach (ManagementObject device in devices)
				{
					using (device)
					{
						string name = device["Name"] as string;
						string id = device["PNPDeviceID"] as string;
						if (name == null)
							continue;
						var match = ComPortName.Match(name);
						if (match.Success)
							result.Add(new Port { Name = match.Groups[1].Value, Number = int.Parse(match.Groups[2].Value), DeviceId = id });
						else
							result.Add(new Port { Name = name, Number = 0, DeviceId = id });
					}
				}
			}
			return result;
		}

		static int ParseComNumber(string portName)
		{
			if (portName != null && portName.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase) && int.TryParse(portName.Substring(3), out int number))
				return number;
			return 0;
		}

		/// <summary>
		/// The serial number of a USB device from its instance ID (its last part, such as A600ABCD of
		/// USB\VID_0403&amp;PID_6001\A600ABCD), with hasNumber true; otherwise that last part with
		/// hasNumber false. Windows makes up IDs with '&amp;' in them for devices that report no
		/// serial number, so those are no serial numbers.
		/// </summary>
		public static string GetDescriptionAndNumber(string deviceId, out bool hasNumber)
		{
			hasNumber = false;
			if (string.IsNullOrEmpty(deviceId))
				return null;
			var parts = deviceId.Split('\\');
			string last = parts[parts.Length - 1];
			hasNumber = parts.Length >= 3 && parts[0].StartsWith("USB", StringComparison.InvariantCultureIgnoreCase) && last.Length > 0 && last.IndexOf('&') == -1;
			return last;
		}
	}
}
