using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using BSPEngine;

/// <summary>
/// Reads a CMSIS-SVD file (the vendors' description of a device's peripherals) into the register
/// definition the hardware registers window and the register catalog show: one register set per
/// peripheral (a peripheral "derivedFrom" another takes its registers at its own base address),
/// one register per register element (arrays given by dim are unrolled, clusters add their offset
/// and name), one sub-register per field, and the field's enumerated values as known values.
/// </summary>
public static class McuDefinitionLoader
{
	/// <summary>Fields wider than this get no list of known values (it is indexed by the value).</summary>
	const int MaxEnumeratedFieldWidth = 8;

	/// <param name="path">The .svd file (or a .svd.gz).</param>
	/// <param name="mcuName">The name the definition gets.</param>
	public static MCUDefinition ParseSVD(string path, string mcuName)
	{
		var doc = new XmlDocument();
		using (Stream file = File.OpenRead(path))
		using (Stream stream = path.EndsWith(".gz", StringComparison.InvariantCultureIgnoreCase) ? new GZipStream(file, CompressionMode.Decompress) : file)
			doc.Load(stream);

		var device = doc.DocumentElement;
		int defaultSize = (int)(ParseNumber(ChildText(device, "size")) ?? 32);
		string defaultAccess = ChildText(device, "access");

		var peripherals = Children(Child(device, "peripherals"), "peripheral").ToList();
		var byName = new Dictionary<string, XmlElement>();
		foreach (var p in peripherals)
		{
			string name = ChildText(p, "name");
			if (name != null)
				byName[name] = p;
		}

		var sets = new List<HardwareRegisterSet>();
		foreach (var peripheral in peripherals)
		{
			string name = ChildText(peripheral, "name");
			ulong baseAddress = ParseNumber(ChildText(peripheral, "baseAddress")) ?? 0;
			int size = (int)(ParseNumber(ChildText(peripheral, "size")) ?? (ulong)defaultSize);
			string access = ChildText(peripheral, "access") ?? defaultAccess;

			// A derived peripheral lists no registers of its own (or only some); the base's are used.
			var registersElement = Child(peripheral, "registers");
			string baseName = peripheral.GetAttribute("derivedFrom");
			if (registersElement == null && !string.IsNullOrEmpty(baseName) && byName.TryGetValue(baseName, out var basePeripheral))
				registersElement = Child(basePeripheral, "registers");

			var registers = new List<HardwareRegister>();
			ReadRegisters(registersElement, baseAddress, "", size, access, registers);
			if (registers.Count == 0)
				continue;

			sets.Add(new HardwareRegisterSet
			{
				UserFriendlyName = name,
				ExpressionPrefix = name + "->",
				Registers = registers.ToArray(),
			});
		}

		return new MCUDefinition { MCUName = mcuName, RegisterSets = sets.ToArray() };
	}

	static void ReadRegisters(XmlElement container, ulong baseAddress, string namePrefix, int defaultSize, string defaultAccess, List<HardwareRegister> result)
	{
		if (container == null)
			return;

		foreach (XmlNode node in container.ChildNodes)
		{
			if (!(node is XmlElement element))
				continue;
			int size = (int)(ParseNumber(ChildText(element, "size")) ?? (ulong)defaultSize);
			string access = ChildText(element, "access") ?? defaultAccess;
			ulong offset = ParseNumber(ChildText(element, "addressOffset")) ?? 0;

			foreach (var (name, address) in Unroll(element, namePrefix, baseAddress + offset))
			{
				if (element.Name == "cluster")
					ReadRegisters(element, address, name + "_", size, access, result);
				else if (element.Name == "register")
				{
					result.Add(new HardwareRegister
					{
						Name = name,
						Address = "0x" + address.ToString("x8"),
						SizeInBits = size,
						ReadOnly = access == "read-only",
						SubRegisters = ReadFields(Child(element, "fields")),
					});
				}
			}
		}
	}

	/// <summary>
	/// The names and addresses of an element; an array (dim) gives one per index, the "%s" or "[%s]"
	/// in its name replaced by the index from dimIndex (or 0, 1, ...).
	/// </summary>
	static IEnumerable<(string, ulong)> Unroll(XmlElement element, string namePrefix, ulong address)
	{
		string name = ChildText(element, "name") ?? "";
		ulong? dim = ParseNumber(ChildText(element, "dim"));
		if (dim == null)
		{
			yield return (namePrefix + name.Replace("[%s]", "").Replace("%s", ""), address);
			yield break;
		}

		ulong increment = ParseNumber(ChildText(element, "dimIncrement")) ?? 0;
		string[] indices = ExpandDimIndex(ChildText(element, "dimIndex"), (int)dim.Value);
		for (int i = 0; i < (int)dim.Value; i++)
		{
			string index = indices[i];
			string itemName = name.Contains("[%s]") ? name.Replace("[%s]", index) : name.Replace("%s", index);
			yield return (namePrefix + itemName, address + (ulong)i * increment);
		}
	}

	/// <summary>"0-3" gives 0..3, "A-D" gives A..D, "x,y,z" the list; anything else 0, 1, ...</summary>
	static string[] ExpandDimIndex(string dimIndex, int count)
	{
		var result = Enumerable.Range(0, count).Select(i => i.ToString()).ToArray();
		if (string.IsNullOrEmpty(dimIndex))
			return result;

		string[] list;
		var range = dimIndex.Split('-');
		if (range.Length == 2 && int.TryParse(range[0], out int first) && int.TryParse(range[1], out _))
			list = Enumerable.Range(first, count).Select(i => i.ToString()).ToArray();
		else if (range.Length == 2 && range[0].Length == 1 && range[1].Length == 1)
			list = Enumerable.Range(range[0][0], count).Select(c => ((char)c).ToString()).ToArray();
		else
			list = dimIndex.Split(',').Select(s => s.Trim()).ToArray();

		for (int i = 0; i < count && i < list.Length; i++)
			result[i] = list[i];
		return result;
	}

	static HardwareSubRegister[] ReadFields(XmlElement fields)
	{
		if (fields == null)
			return null;

		var result = new List<HardwareSubRegister>();
		foreach (var field in Children(fields, "field"))
		{
			int firstBit, width;
			string bitRange = ChildText(field, "bitRange");
			if (ChildText(field, "bitOffset") != null)
			{
				firstBit = (int)(ParseNumber(ChildText(field, "bitOffset")) ?? 0);
				width = (int)(ParseNumber(ChildText(field, "bitWidth")) ?? 1);
			}
			else if (ChildText(field, "lsb") != null)
			{
				firstBit = (int)(ParseNumber(ChildText(field, "lsb")) ?? 0);
				width = (int)(ParseNumber(ChildText(field, "msb")) ?? (ulong)firstBit) - firstBit + 1;
			}
			else if (bitRange != null)
			{
				// "[msb:lsb]"
				var parts = bitRange.Trim('[', ']', ' ').Split(':');
				int msb = int.Parse(parts[0], CultureInfo.InvariantCulture);
				firstBit = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : msb;
				width = msb - firstBit + 1;
			}
			else
				continue;

			result.Add(new HardwareSubRegister
			{
				Name = ChildText(field, "name"),
				FirstBit = firstBit,
				SizeInBits = width,
				KnownValues = ReadKnownValues(Child(field, "enumeratedValues"), width),
			});
		}
		return result.Count == 0 ? null : result.ToArray();
	}

	/// <summary>
	/// The list is indexed by the field's value; values the file does not name are shown by number.
	/// </summary>
	static KnownSubRegisterValue[] ReadKnownValues(XmlElement enumeratedValues, int width)
	{
		if (enumeratedValues == null || width > MaxEnumeratedFieldWidth)
			return null;

		var names = new Dictionary<ulong, string>();
		foreach (var value in Children(enumeratedValues, "enumeratedValue"))
		{
			ulong? number = ParseNumber(ChildText(value, "value"));
			string name = ChildText(value, "name");
			if (number != null && name != null && number.Value < (1UL << width))
				names[number.Value] = name;
		}
		if (names.Count == 0)
			return null;

		var result = new KnownSubRegisterValue[1 << width];
		for (int i = 0; i < result.Length; i++)
			result[i] = new KnownSubRegisterValue { Name = names.TryGetValue((ulong)i, out var name) ? name : string.Format("Unknown (0x{0:x})", i) };
		return result;
	}

	/// <summary>SVD numbers: decimal, "0x" hexadecimal or "#" binary; null when absent or not a number (e.g. with 'x' don't-care bits).</summary>
	static ulong? ParseNumber(string text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return null;
		text = text.Trim();
		try
		{
			if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				return ulong.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			if (text.StartsWith("#"))
				return Convert.ToUInt64(text.Substring(1), 2);
			return ulong.Parse(text, CultureInfo.InvariantCulture);
		}
		catch (FormatException)
		{
			return null;
		}
		catch (OverflowException)
		{
			return null;
		}
	}

	static XmlElement Child(XmlElement parent, string name) => parent?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.Name == name);

	static IEnumerable<XmlElement> Children(XmlElement parent, string name) => parent == null ? Enumerable.Empty<XmlElement>() : parent.ChildNodes.OfType<XmlElement>().Where(e => e.Name == name);

	static string ChildText(XmlElement parent, string name) => Child(parent, name)?.InnerText.Trim();
}
