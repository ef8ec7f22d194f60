using BSPEngine;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

/// <summary>
/// Builds one board support package per installed device pack (CMSIS pack, described by a .pdsc
/// file in PACK\&lt;vendor&gt;\&lt;name&gt;\&lt;version&gt;) that a Keil/ARM compiler install sees.
/// </summary>
internal class KeilPackBspLoader
{
	public List<LoadedBSP> LoadAll(LoadedToolchain toolchain)
	{
		return FindPackages(toolchain.Directory).Select(p => LoadPackage(toolchain, p)).Where(b => b != null).ToList();
	}

	/// <summary>
	/// With no version, the newest installed version of the pack is used.
	/// </summary>
	public LoadedBSP Load(LoadedToolchain toolchain, string packageId, string version)
	{
		var matches = FindPackages(toolchain.Directory).Where(p => p.PackageId.ToString() == packageId).ToList();
		if (!string.IsNullOrEmpty(version))
			matches = matches.Where(p => p.Version == version).ToList();
		matches.Sort((x, y) => VersionComparer.Compare(y.Version, x.Version, false));
		return matches.Count == 0 ? null : LoadPackage(toolchain, matches[0]);
	}

	/// <summary>
	/// Pack folders are looked up in a PACK folder next to the compiler or up to two levels above
	/// it (C:\Keil_v5\ARM\PACK for C:\Keil_v5\ARM\ARMCC), and in the per-user Arm\Packs folder.
	/// </summary>
	static IEnumerable<string> GetPackRoots(string toolchainDirectory)
	{
		var roots = new List<string>();
		string dir = toolchainDirectory;
		for (int i = 0; i < 3 && !string.IsNullOrEmpty(dir); i++, dir = Path.GetDirectoryName(dir))
		{
			string candidate = Path.Combine(dir, "PACK");
			if (Directory.Exists(candidate))
			{
				roots.Add(candidate);
				break;
			}
		}
		string userPacks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Arm", "Packs");
		if (Directory.Exists(userPacks))
			roots.Add(userPacks);
		return roots;
	}

	public static IEnumerable<KeilPackageEntry> FindPackages(string toolchainDirectory)
	{
		var result = new List<KeilPackageEntry>();
		if (string.IsNullOrEmpty(toolchainDirectory))
			return result;

		foreach (var root in GetPackRoots(toolchainDirectory))
			foreach (var vendorDir in Directory.GetDirectories(root))
				foreach (var packDir in Directory.GetDirectories(vendorDir))
					foreach (var versionDir in Directory.GetDirectories(packDir))
					{
						// Only folders holding the pack's description count; ".Web" and ".Download"
						// caches hold none.
						if (Directory.GetFiles(versionDir, "*.pdsc").Length == 0)
							continue;
						var id = new KeilPackageId(Path.GetFileName(vendorDir), Path.GetFileName(packDir));
						result.Add(new KeilPackageEntry(id, Path.GetFileName(versionDir), versionDir));
					}
		return result;
	}

	LoadedBSP LoadPackage(LoadedToolchain toolchain, KeilPackageEntry package)
	{
		var mcus = new List<MCU>();
		foreach (var pdsc in Directory.GetFiles(package.Directory, "*.pdsc"))
		{
			try
			{
				var doc = new XmlDocument();
				// Pack descriptions are read without fetching DTDs or external entities.
				doc.XmlResolver = null;
				doc.Load(pdsc);
				foreach (XmlElement device in doc.SelectNodes("//devices//device"))
				{
					var mcu = LoadDevice(device);
					if (mcu != null)
						mcus.Add(mcu);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.LogException(ex, "failed to parse " + pdsc);
			}
		}

		if (mcus.Count == 0)
			return null;

		var bsp = new BoardSupportPackage
		{
			PackageID = package.PackageId.ToString(),
			PackageVersion = package.Version,
			MCUFamilies = new MCUFamily[0],
			SupportedMCUs = mcus.ToArray(),
			MinimumEngineVersion = VisualGDBVersion.Constants.EngineVersion,
		};
		return LoadedBSP.SynthesizeForToolchain(toolchain, package.Directory, bsp);
	}

	/// <summary>
	/// Properties of a device may be given on the device itself or on the family and sub-family
	/// elements that hold it; the nearest one wins.
	/// </summary>
	static MCU LoadDevice(XmlElement device)
	{
		string name = device.GetAttribute("Dname");
		if (string.IsNullOrEmpty(name))
			return null;

		var scopes = new List<XmlElement>();
		for (XmlNode n = device; n is XmlElement e && e.Name != "devices"; n = n.ParentNode)
			scopes.Add((XmlElement)n);

		string family = scopes.Select(s => s.GetAttribute("Dfamily")).FirstOrDefault(v => v != "");
		string subFamily = scopes.Select(s => s.GetAttribute("DsubFamily")).FirstOrDefault(v => v != "");
		string vendor = scopes.Select(s => s.GetAttribute("Dvendor")).FirstOrDefault(v => v != "");
		string core = scopes.Select(s => (s.SelectSingleNode("processor") as XmlElement)?.GetAttribute("Dcore")).FirstOrDefault(v => !string.IsNullOrEmpty(v));
		string svd = scopes.Select(s => (s.SelectSingleNode("debug") as XmlElement)?.GetAttribute("svd")).FirstOrDefault(v => !string.IsNullOrEmpty(v));

		var memories = new List<MCUMemory>();
		foreach (var scope in scopes)
			foreach (XmlElement mem in scope.SelectNodes("memory"))
			{
				string memName = mem.GetAttribute("id");
				if (memName == "")
					memName = mem.GetAttribute("name");
				if (memName == "" || memories.Any(m => m.Name == memName))
					continue;
				if (TryParseNumber(mem.GetAttribute("start"), out var start) && TryParseNumber(mem.GetAttribute("size"), out var size) && size != 0)
					memories.Add(new MCUMemory { Name = memName, Address = start, Size = size });
			}

		var mcu = new MCU
		{
			ID = name,
			UserFriendlyName = name,
			CompilationFlags = new ToolFlags(),
			MCUDefinitionFile = svd?.Replace('\\', '/'),
			HierarchicalPath = string.Join("/", new[] { vendor?.Split(':')[0], family, subFamily }.Where(s => !string.IsNullOrEmpty(s)).ToArray()),
			MemoryMap = new AdvancedMemoryMap { Memories = memories.ToArray() },
		};
		if (core != null)
			mcu.KeilExtension = new KeilExtension { CPUType = core };

		// The first on-chip ROM (IROM1) and RAM (IRAM1) regions give the FLASH and RAM fields.
		var flash = memories.FirstOrDefault(m => m.Name.StartsWith("IROM")) ?? memories.FirstOrDefault(m => m.Name.IndexOf("FLASH", StringComparison.OrdinalIgnoreCase) >= 0);
		var ram = memories.FirstOrDefault(m => m.Name.StartsWith("IRAM")) ?? memories.FirstOrDefault(m => m.Name.IndexOf("RAM", StringComparison.OrdinalIgnoreCase) >= 0);
		if (flash != null)
		{
			mcu.FLASHBase = flash.Address;
			mcu.FLASHSize = flash.Size;
		}
		if (ram != null)
		{
			mcu.RAMBase = ram.Address;
			mcu.RAMSize = ram.Size;
		}
		return mcu;
	}

	/// <summary>
	/// Pack files write addresses and sizes in hex ("0x08000000") or decimal.
	/// </summary>
	static bool TryParseNumber(string text, out ulong value)
	{
		text = text?.Trim() ?? "";
		if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			return ulong.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
		return ulong.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
	}

	/// <summary>
	/// A pack is named "vendor.name", e.g. "Keil.STM32F4xx_DFP".
	/// </summary>
	public struct KeilPackageId
	{
		public readonly string Vendor;
		public readonly string Name;

		public KeilPackageId(string vendor, string name)
		{
			Vendor = vendor;
			Name = name;
		}

		public override string ToString() => Vendor + "." + Name;
	}

	public struct KeilPackageEntry
	{
		public readonly KeilPackageId PackageId;
		public readonly string Version;
		public readonly string Directory;

		public KeilPackageEntry(KeilPackageId packageId, string version, string directory)
		{
			PackageId = packageId;
			Version = version;
			Directory = directory;
		}
	}
}
