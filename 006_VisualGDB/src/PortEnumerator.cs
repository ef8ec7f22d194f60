using System;
using System.IO.Ports;
using System.Linq;
using BSPEngine;

/// <summary>
/// Lists the serial (COM) ports of this machine, for the tools that wait for a board to show up
/// on a new port after it was reset.
/// </summary>
internal static class PortEnumerator
{
	/// <summary>
	/// The serial ports that exist now, each once, COM2 before COM10; none when the system can't
	/// list them.
	/// </summary>
	public static COMPortInfo[] GetAvailablePorts()
	{
		try
		{
			return SerialPort.GetPortNames().Distinct(StringComparer.InvariantCultureIgnoreCase)
				.OrderBy(p => p.Length).ThenBy(p => p, StringComparer.InvariantCultureIgnoreCase)
				.Select(p => new COMPortInfo { Port = p })
				.ToArray();
		}
		catch (Exception ex)
		{
			Logger.Instance.Trace("Failed to list the COM ports: " + ex.Message);
			return new COMPortInfo[0];
		}
	}
}
