using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;

/// <summary>
/// The devices that projects were last made for, most recent first, each with the serial number
/// of the debug interface used with it (when one was chosen). Kept in a file of the user's data
/// folder.
/// </summary>
public static class DeviceFavorites
{
	/// <summary>How many devices are remembered.</summary>
	public const int MaximumEntries = 20;

	/// <summary>One remembered device.</summary>
	public class Entry
	{
		public string BspID;
		public string McuID;
		public string InterfaceSerialNumber;
		public DateTime LastUsed;
	}

	/// <summary>The file the devices are kept in.</summary>
	public class EntryList
	{
		public Entry[] Entries;
	}

	static string FilePath => Path.Combine(HostHelpers.UnnormalizedDataDirectory, "DeviceFavorites.xml");

	/// <summary>
	/// Puts the device at the top of the list (an earlier entry for it is replaced, keeping its
	/// serial number when none is given now) and drops the oldest entries beyond MaximumEntries.
	/// A device that cannot be remembered (no file access) is only logged.
	/// </summary>
	public static void RememberDevice(LoadedBSP.ConfiguredMCU mcu, string interfaceSerialNumber)
	{
		string mcuID = mcu?.ExpandedMCU?.ID;
		if (mcuID == null)
			return;
		string bspID = mcu.BSP?.BSP?.PackageID;
		try
		{
			var entries = Load();
			var previous = entries.FirstOrDefault(e => e.McuID == mcuID && e.BspID == bspID);
			entries.RemoveAll(e => e.McuID == mcuID && e.BspID == bspID);
			entries.Insert(0, new Entry { BspID = bspID, McuID = mcuID, InterfaceSerialNumber = interfaceSerialNumber ?? previous?.InterfaceSerialNumber, LastUsed = DateTime.Now });
			if (entries.Count > MaximumEntries)
				entries.RemoveRange(MaximumEntries, entries.Count - MaximumEntries);
			Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
			XmlTools.SaveObject(new EntryList { Entries = entries.ToArray() }, FilePath);
		}
		catch (Exception ex)
		{
			Logger.Instance.LogException(ex, "failed to remember the selected device");
		}
	}

	static List<Entry> Load()
	{
		if (!File.Exists(FilePath))
			return new List<Entry>();
		try
		{
			return (XmlTools.LoadObject<EntryList>(FilePath)?.Entries ?? new Entry[0]).Where(e => e != null).ToList();
		}
		catch (Exception ex)
		{
			Logger.Instance.LogException(ex, "failed to read the remembered devices; starting a new list");
			return new List<Entry>();
		}
	}
}
