using System;
using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using VisualTTY;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The debug interfaces that the known debug methods work through, each with the method or
	/// device items registered for it, and those of them that are plugged into this machine.
	/// </summary>
	public class KnownDeviceList
	{
		readonly Dictionary<string, DebugInterfaceDescriptor> _Interfaces = new Dictionary<string, DebugInterfaceDescriptor>(StringComparer.InvariantCultureIgnoreCase);
		readonly Dictionary<string, List<object>> _Contexts = new Dictionary<string, List<object>>(StringComparer.InvariantCultureIgnoreCase);

		public bool IsEmpty => _Interfaces.Count == 0;

		/// <summary>
		/// Registers the interfaces that an installed debug method supports.
		/// </summary>
		public void Register(LoadedBSP.LoadedDebugMethod method, object context)
		{
			foreach (var i in (method.Method?.SupportedInterfaces).EnsureNotNull())
				Add(i, context);
		}

		/// <summary>
		/// Registers the interface that a downloadable debug method is usually used with.
		/// </summary>
		public void Register(DebugMethodSummary method, object context)
		{
			if (!string.IsNullOrEmpty(method.InterfaceHint))
				Add(new DebugInterfaceDescriptor { ID = method.InterfaceHint }, context);
		}

		void Add(DebugInterfaceDescriptor descriptor, object context)
		{
			if (descriptor?.ID == null)
				return;
			if (!_Interfaces.TryGetValue(descriptor.ID, out var known) || known.Name == null)
				_Interfaces[descriptor.ID] = descriptor;
			if (!_Contexts.TryGetValue(descriptor.ID, out var contexts))
				_Contexts[descriptor.ID] = contexts = new List<object>();
			contexts.Add(context);
		}

		/// <summary>
		/// The registered interfaces found on this machine, one entry for each item registered for
		/// the interface. A device that the probe scan reports twice for one interface is listed
		/// once; with traceDuplicates each dropped report is written to the log.
		/// </summary>
		public IEnumerable<KnownInterfaceInstance> FindInterfaces(bool rescan, bool traceDuplicates)
		{
			var seen = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
			var result = new List<KnownInterfaceInstance>();
			foreach (var probe in DebugProbeScanner.Scan(rescan))
			{
				if (probe.InterfaceID == null || !_Interfaces.TryGetValue(probe.InterfaceID, out var descriptor))
					continue;
				string key = probe.InterfaceID + "|" + (probe.Device.InstanceID ?? probe.Device.SerialNumber);
				if (!seen.Add(key))
				{
					if (traceDuplicates)
						Logger.Instance.Trace("Duplicate debug interface report dropped: " + key);
					continue;
				}
				foreach (var context in _Contexts[probe.InterfaceID])
					result.Add(new KnownInterfaceInstance { Interface = descriptor, Device = probe.Device, COMPortNumber = probe.COMPortNumber, Context = context });
			}
			return result;
		}

		/// <summary>
		/// The serial number in a USB device's instance ID; null when the ID carries none.
		/// </summary>
		public static string GetSerialNumber(string instanceId)
		{
			string last = SerialPortUtils.GetDescriptionAndNumber(instanceId, out bool hasNumber);
			return hasNumber ? last : null;
		}
	}
}
