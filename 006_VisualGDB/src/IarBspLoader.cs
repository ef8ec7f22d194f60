/*
 * Discovers IAR device folders in a toolchain directory and turns each into a LoadedBSP.
 * FindPackages lists every <install>\config\devices\<device> folder; LoadPackage tries a cached
 * BoardSupportPackage XML under the data directory and rebuilds only when the cache is missing,
 * unreadable or stale. BuildPackage makes one MCU per .menu file, with LoadMcu reading the
 * referenced data file, ApplySetting mapping its keys to flags, linker script and definition file,
 * and LoadMemoryMap deriving memories from the linker script.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

internal class IarBspLoader
{
	public List<LoadedBSP> LoadAll(LoadedToolchain toolchain)
	{
		return FindPackages(toolchain.Directory).Select(package => LoadPackage(toolchain, package.PackageId, package.Version)).WhereNotNull().ToList();
	}

	private static string GetToolchainVersion(string directory)
	{
		// This version is stamped on new packages and compared with cached ones, so a different
		// value forces a rebuild.
		return SizeFormatter.GetLastToken(directory, ' ', "1.0");
	}

	public static IEnumerable<IarPackageEntry> FindPackages(string directory)
	{
		Logger.Instance.WriteLine("Looking for IAR packages for " + directory + "...");
		var result = new List<IarPackageEntry>();
		if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
			return result;

		string version = GetToolchainVersion(directory);
		foreach (var installDir in Directory.GetDirectories(directory))
		{
			string devicesDir = Path.Combine(installDir, "config\\devices");
			if (Directory.Exists(devicesDir))
			{
				// Each device subfolder becomes one package, e.g. <dir>\arm\config\devices\ST
				// gives ID IAR:arm/ST.
				foreach (var deviceDir in Directory.GetDirectories(devicesDir))
					result.Add(new IarPackageEntry(new IarPackageId(Path.GetFileName(installDir), Path.GetFileName(deviceDir)), version, deviceDir));
			}
		}
		return result;
	}

	private LoadedBSP LoadPackage(LoadedToolchain toolchain, IarPackageId id, string version)
	{
		var cacheDir = Path.Combine(HostHelpers.UnnormalizedDataDirectory, "IARDeviceCache\\" + id.InstallFolder);
		var cachedBSPPath = Path.Combine(cacheDir, id.DeviceName + ".xml");
		BoardSupportPackage bsp = null;
		try
		{
			if (File.Exists(cachedBSPPath))
			{
				bsp = XmlTools.LoadObject<BoardSupportPackage>(cachedBSPPath);
				// A cache made by another engine version or for another toolchain version is
				// discarded.
				if (bsp.MinimumEngineVersion != VisualGDBVersion.Constants.EngineVersion || bsp.PackageVersion != version)
					bsp = null;
			}
		}
		catch (Exception ex)
		{
			// Load failures are only logged; bsp stays null and the package is rebuilt below.
			Logger.Instance.LogException(ex, "Failed to load cached BSP for " + id.ToString());
		}

		if (bsp == null)
		{
			bsp = BuildPackage(toolchain, id, version);
			if (bsp != null)
			{
				if (!Directory.Exists(cacheDir))
					Directory.CreateDirectory(cacheDir);

				XmlTools.SaveObject(bsp, cachedBSPPath);
			}
		}

		if (bsp == null)
			return null;

		// The loaded BSP points at the device folder inside the toolchain, not at the cache
		// folder.
		string bspDir = PathUtils.Combine(new[] { toolchain.Directory, id.InstallFolder, "config\\devices", id.DeviceName });
		return LoadedBSP.SynthesizeForToolchain(toolchain, bspDir, bsp);
	}

	private BoardSupportPackage BuildPackage(LoadedToolchain toolchain, IarPackageId id, string version)
	{
		var mcus = new List<MCU>();
		string installDir = Path.Combine(toolchain.Directory, id.InstallFolder);
		string devicesDir = Path.GetFullPath(Path.Combine(installDir, "config\\devices"));
		string deviceDir = Path.Combine(devicesDir, id.DeviceName);
		// A missing device folder gives null; a folder whose .menu files all fail still gives a
		// package with no MCUs.
		if (!Directory.Exists(deviceDir))
			return null;

		foreach (var menuFile in Directory.GetFiles(deviceDir, "*.menu", SearchOption.AllDirectories))
		{
			string menuDir = Path.GetDirectoryName(menuFile);
			// Path relative to the devices folder, e.g. devices\ST\STM32F4\x.menu gives
			// ST\STM32F4.
			string hierarchicalPath = menuDir.Substring(devicesDir.Length).TrimStart('\\');
			try
			{
				var mcu = LoadMcu(menuFile, menuDir, installDir, id.InstallFolder);
				if (mcu != null)
				{
					mcu.HierarchicalPath = hierarchicalPath;
					mcus.Add(mcu);
				}
			}
			catch (Exception ex)
			{
				Logger.Instance.LogException(ex, "failed to load " + menuFile);
			}
		}

		return new BoardSupportPackage
		{
			PackageID = id.ToString(),
			PackageVersion = version,
			MCUFamilies = new MCUFamily[0],
			SupportedMCUs = mcus.ToArray(),
			MinimumEngineVersion = VisualGDBVersion.Constants.EngineVersion,
		};
	}

	public LoadedBSP LoadById(LoadedToolchain toolchain, string packageID)
	{
		var id = IarPackageId.Parse(packageID);
		// Non-IAR or incomplete IDs give null before any file is touched.
		if (!id.IsValid)
			return null;

		return LoadPackage(toolchain, id, GetToolchainVersion(toolchain.Directory));
	}

	private MCU LoadMcu(string menuFile, string menuDirectory, string installDir, string installFolder)
	{
		var doc = new XmlDocument();
		// With no resolver, the loader does not fetch external DTDs or entities.
		doc.XmlResolver = null;
		doc.Load(menuFile);
		string id = doc.DocumentElement.SelectSingleNode("tag")?.InnerText;
		string dataFile = doc.DocumentElement.SelectSingleNode("data")?.InnerText?.Replace("$CUR_DIR$", menuDirectory);
		string display = doc.DocumentElement.SelectSingleNode("display")?.InnerText;
		if (display == "None")
			return null;

		if (!File.Exists(dataFile))
		{
			Logger.Instance.WriteLine("Missing " + dataFile);
			return null;
		}

		var mcu = new MCU { ID = id, CompilationFlags = new ToolFlags() };
		var flags = new List<string>();
		string section = null;
		foreach (var line in File.ReadAllLines(dataFile))
		{
			string trimmed = line.Trim();
			// The data file is INI-like: a [SECTION] header prefixes later key=value lines, so
			// name under [CHIP] arrives as CHIP/name; lines before any header get a leading slash.
			if (trimmed.StartsWith("["))
				section = trimmed.Trim('[', ']');
			else
			{
				var kv = SizeFormatter.SplitOnce(trimmed, '=', null, null);
				if (kv.Key != null)
				{
					try
					{
						ApplySetting(mcu, flags, section + "/" + kv.Key.Trim(), kv.Value.Trim(), installDir, installFolder);
					}
					catch (Exception ex)
					{
						Logger.Instance.LogException(ex, "failed to parse config for " + id);
					}
				}
			}
		}

		// Flags gathered from all sections are appended to any existing common flags, separated by
		// spaces.
		mcu.CompilationFlags.COMMONFLAGS = LoadedBSP.Combine(mcu.CompilationFlags.COMMONFLAGS, string.Join(" ", flags.ToArray()), " ");
		return mcu;
	}

	private void ApplySetting(MCU mcu, List<string> flags, string key, string value, string installDir, string installFolder)
	{
		switch (key)
		{
			// Overrides the tag read from the .menu file; keys not listed here are ignored.
			case "CHIP/name":
				mcu.ID = value;
				break;
			case "CHIP/fpu":
				flags.Add("--fpu=" + value);
				break;
			case "CORE/name":
				flags.Add("--cpu=" + value);
				break;
			case "LINKER FILE/name":
				// The stored script uses a portable root, e.g. $TOOLKIT_DIR$\config\x.icf in
				// folder arm becomes $$SYS:TOOLCHAIN_ROOT$$/arm/config/x.icf, while the memory map
				// is read from the real path under installDir.
				mcu.CompilationFlags.LinkerScript = value.Replace("$TOOLKIT_DIR$", "$$SYS:TOOLCHAIN_ROOT$$/" + installFolder).Replace('\\', '/');
				LoadMemoryMap(mcu, value.Replace("$TOOLKIT_DIR$", installDir));
				break;
			case "DDF FILE/name":
				// Any failure leaves the MCU without a definition file rather than dropping it.
				try
				{
					mcu.MCUDefinitionFile = FindSfrFile(installDir, value, installFolder);
				}
				catch
				{
				}
				break;
		}
	}

	private void LoadMemoryMap(MCU mcu, string linkerScript)
	{
		if (!File.Exists(linkerScript))
			return;

		// Matches lines such as define symbol __ICFEDIT_region_RAM_start__ = 0x20000000; capturing
		// region name, start or end, and the hex value.
		var regex = new Regex("define[ \t]+symbol[ \t]+__ICFEDIT_region_([^ ]+)_(start|end)__[ \t]*=[ \t]*0x([0-9a-fA-F]+)[ \t]*;");
		var regions = new Dictionary<string, MemoryRegionBounds>();
		foreach (var line in File.ReadAllLines(linkerScript))
		{
			var m = regex.Match(line);
			if (m.Success)
			{
				var bounds = regions.GetOrInsertNew(m.Groups[1].Value);
				ulong value = ulong.Parse(m.Groups[3].Value, NumberStyles.HexNumber);
				if (m.Groups[2].Value == "start")
					bounds.Start = value;
				else
					bounds.End = value;
			}
		}

		// Only regions with both bounds found and differing are kept.
		mcu.MemoryMap = new AdvancedMemoryMap
		{
			Memories = regions.Where(kv => kv.Value.IsValid).Select(kv => new MCUMemory { Name = kv.Key, Address = kv.Value.Start, Size = kv.Value.Size }).ToArray()
		};

		// Regions whose name contains RAM, or ROM or FLASH, add their size to the matching total;
		// the first such region's address becomes the base while it still holds uint.MaxValue. A
		// name with both words counts in both.
		foreach (var memory in mcu.MemoryMap.Memories)
		{
			if (memory.Name.Contains("RAM"))
			{
				if (mcu.RAMBase == uint.MaxValue)
					mcu.RAMBase = (uint)memory.Address;
				mcu.RAMSize += memory.Size;
			}
			if (memory.Name.Contains("ROM") || memory.Name.Contains("FLASH"))
			{
				if (mcu.FLASHBase == uint.MaxValue)
					mcu.FLASHBase = (uint)memory.Address;
				mcu.FLASHSize += memory.Size;
			}
		}
	}

	private string FindSfrFile(string installDir, string ddfName, string installFolder)
	{
		// Definition files are looked up under config\debugger in the same install folder; a
		// missing one gives null.
		string ddfFile = Path.Combine(installDir, "config\\debugger\\" + ddfName);
		if (!File.Exists(ddfFile))
			return null;

		string section = null;
		foreach (var line in File.ReadAllLines(ddfFile))
		{
			string trimmed = line.Trim();
			if (trimmed.StartsWith("["))
				section = trimmed.Trim('[', ']');
			else if (section == "SfrInclude")
			{
				var kv = SizeFormatter.SplitOnce(trimmed, '=', null, null);
				// Only a file= key inside [SfrInclude] counts, compared case-insensitively; it is
				// resolved from the DDF's folder and the first that exists wins.
				if (kv.Key?.Trim()?.ToLower() == "file")
				{
					string sfrFile = Path.Combine(Path.GetDirectoryName(ddfFile), kv.Value.Trim());
					if (File.Exists(sfrFile))
					{
						// A file inside the install folder is rewritten against the portable
						// toolchain root with forward slashes; any other path is returned as is.
						if (sfrFile.StartsWith(installDir, StringComparison.InvariantCultureIgnoreCase))
							sfrFile = "$$SYS:TOOLCHAIN_ROOT$$/" + installFolder + "/" + sfrFile.Substring(installDir.Length).TrimStart('\\').Replace('\\', '/');
						return sfrFile;
					}
				}
			}
		}
		return null;
	}

	public struct IarPackageId
	{
		public readonly string InstallFolder;
		public readonly string DeviceName;
		private const string Prefix = "IAR:";

		public bool IsValid => !string.IsNullOrEmpty(DeviceName) && !string.IsNullOrEmpty(InstallFolder);

		public IarPackageId(string installFolder, string deviceName)
		{
			InstallFolder = installFolder;
			DeviceName = deviceName;
		}

		public override string ToString()
		{
			return Prefix + InstallFolder + "/" + DeviceName;
		}

		public static IarPackageId Parse(string id)
		{
			// Anything without the IAR: prefix gives the default value, whose IsValid is false.
			if (id?.StartsWith(Prefix) != true)
				return default(IarPackageId);

			id = id.Substring(Prefix.Length);
			// IDs containing .. are rejected, since both parts are combined into toolchain and
			// cache paths.
			if (id.Contains(".."))
				return default(IarPackageId);

			var kv = SizeFormatter.SplitOnce(id, '/', null, null);
			return new IarPackageId(kv.Key, kv.Value);
		}
	}

	public struct IarPackageEntry
	{
		public readonly IarPackageId PackageId;
		public readonly string Version;
		public readonly string Directory;

		public IarPackageEntry(IarPackageId packageId, string version, string directory)
		{
			PackageId = packageId;
			Version = version;
			Directory = directory;
		}
	}

	private class MemoryRegionBounds
	{
		/// <summary>
		/// End minus Start plus one, since End is the last valid address, so an end of 0x20000FFF
		/// and a start of 0x20000000 give a size of 0x1000.
		/// </summary>
		public ulong Size => End - Start + 1;

		public bool IsValid => Start != ulong.MaxValue && End != ulong.MaxValue && End != Start;

		/// <summary>
		/// ulong.MaxValue marks a bound not yet seen in the linker script.
		/// </summary>
		public ulong Start = ulong.MaxValue;
		public ulong End = ulong.MaxValue;
	}
}
