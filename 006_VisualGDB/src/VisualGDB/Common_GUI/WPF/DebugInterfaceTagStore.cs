using System.Collections.Generic;
using System.Linq;
using BSPEngine;

namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The names the user gave to debug probes (e.g. "board on the left"), kept per user in a file
	/// and found again by the probe's serial number (or its instance ID when it has none).
	/// </summary>
	public class DebugInterfaceTagStore : FileBackedCache<DebugInterfaceTagStore.DeviceTag[]>
	{
		public class DeviceTag
		{
			public string DeviceKey;
			public string Tag;
		}

		readonly Dictionary<string, string> _Tags = new Dictionary<string, string>();

		public DebugInterfaceTagStore()
			: base("DebugInterfaceTags.xml", true, false)
		{
		}

		static string KeyOf(USBDeviceReference device) => string.IsNullOrEmpty(device.SerialNumber) ? device.InstanceID : device.SerialNumber;

		protected override void Store(DeviceTag[] obj)
		{
			lock (_Tags)
			{
				_Tags.Clear();
				foreach (var t in obj ?? new DeviceTag[0])
					if (t?.DeviceKey != null)
						_Tags[t.DeviceKey] = t.Tag;
			}
		}

		protected override DeviceTag[] Produce()
		{
			lock (_Tags)
				return _Tags.Select(kv => new DeviceTag { DeviceKey = kv.Key, Tag = kv.Value }).ToArray();
		}

		/// <summary>
		/// The tag of the device; null when it has none.
		/// </summary>
		public string GetDeviceTag(USBDeviceReference device)
		{
			Refresh();
			var key = KeyOf(device);
			if (key == null)
				return null;
			lock (_Tags)
				return _Tags.TryGetValue(key, out var tag) ? tag : null;
		}

		/// <summary>
		/// Sets (or, with an empty tag, removes) the tag of the device and saves the tags.
		/// </summary>
		public void SetDeviceTag(USBDeviceReference device, string tag)
		{
			var key = KeyOf(device);
			if (key == null)
				return;
			Refresh();
			lock (_Tags)
			{
				if (string.IsNullOrEmpty(tag))
					_Tags.Remove(key);
				else
					_Tags[key] = tag;
			}
			Save();
		}
	}
}
