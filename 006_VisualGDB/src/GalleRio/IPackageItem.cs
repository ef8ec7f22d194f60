/*
 * Describes the entries in a package list: their type and subtype, version and update data, a
 * command, and flags for checking and side-by-side versions. Custom packages can also judge a
 * filter text on their own.
 */
using GalleRio;
using System;
using System.Windows.Input;

namespace GalleRio
{
	public enum PackageItemType { Any, Toolchain, DetectedToolchain, BSP, DebugPackage, FrameworkPackage, TestPackage, ArduinoPlatform, ArduinoLibrary, AuxiliaryToolPackage }
	public enum PackageItemSubtype { None, Linux, Windows, Embedded }
	public enum FixedPackageFilter { None, Updates, Toolchains, BSPs, EDPs, EFPs, TFPs, ArduinoLibraries, ArduinoPlatforms }
	public interface ICustomFilterablePackage
	{
		bool? MatchesFilter(string filter); //NULL: cannot decide
	}
	public interface IPackageItem
	{
		string Title { get; }
		string Details { get; }
		string Version { get; }
		string UpdateVersion { get; }
		bool IsHiddenUpdate { get; }
		string Location { get; }
		PackageItemType ItemType { get; }
		PackageItemSubtype ItemSubType { get; }
		ICommand Command { get; }
		string UniqueID { get; }
		bool Checked { get; set; }
		bool IsOldVersion { get; }
		bool SupportsMultiversioning { get; }
		bool EnableMultiversioning { get; set; }
		EnableableItem SideBySideContext { get; }
		NameValue[] ExtendedInfo { get; }
	}

	public enum PackageCommand { Delete, Open, Relocate, ReloadOrUpdate, SkipUpdate, Invalid }
}
