using System.Collections.Generic;
using BSPEngine;

/// <summary>
/// Devices that no installed BSP describes: projects that keep their device definition with
/// them (in-place devices, quick-debug presets) and the placeholder device of a project whose
/// BSP is missing get a BSP made up around that one device.
/// </summary>
internal static class VDMClientEmbeddedSupport
{
	/// <summary>The package ID of a BSP made up around a single device when none is given.</summary>
	public const string InPlaceBspID = "com.visualgdb.bsp.in-place";

	/// <summary>
	/// The device with the project's settings, in a BSP of its own whose folder is bspDirectory
	/// (where the device's files are looked up) and whose toolchain is the project's. makFile
	/// names the generated mcu.mak file of the device; bspID the package ID the project names.
	/// </summary>
	public static LoadedBSP.ConfiguredMCU CreateConfiguredMCU(MCU mcu, LoadedToolchain toolchain, VisualGDBProjectHelpers.PropertyDictionary properties, string bspDirectory, string makFile, string bspID)
	{
		var package = new BoardSupportPackage
		{
			PackageID = bspID ?? InPlaceBspID,
			PackageDescription = mcu.UserFriendlyName ?? mcu.ID,
			ToolchainID = toolchain?.Toolchain?.ToolchainID,
			GeneratedMakFileName = makFile,
			SupportedMCUs = new[] { mcu },
		};

		var bsp = new LoadedBSP
		{
			BSP = package,
			Toolchain = toolchain,
			Directory = bspDirectory,
			Source = LoadedBSP.BSPSource.Synthesized,
		};
		var loaded = new LoadedBSP.LoadedMCU(bsp, mcu, null);
		bsp.MCUs = new[] { loaded };

		Dictionary<string, string> configuration = properties == null ? new Dictionary<string, string>() : VisualGDBProjectHelpers.PropertyDictionary.ReadPropertyDictionary(properties);
		return new LoadedBSP.ConfiguredMCU(loaded, configuration) { GeneratedMakFileName = makFile };
	}
}
