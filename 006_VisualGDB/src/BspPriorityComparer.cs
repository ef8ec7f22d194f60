/*
 * Keeps an in-memory catalog of board support packages (BSPs), debug packages and embedded
 * framework packages, and answers lookups against it. The constructor first resolves the base
 * directories, from per-user registry values or else the local application-data folder. It then
 * scans EmbeddedBSPs, EmbeddedDebugPackages and the framework base folder, and also picks up BSPs
 * recorded under the ImportedBSPs registry key. BSP lookups match on the toolchain's GNU target or
 * its compatible target, while ARMCC/ARMClang and IAR toolchains get BSPs synthesized by separate
 * loaders. RegisterBsp, RegisterImportedBsp and UpdateExistingBSPInstance keep the catalog and
 * registry in step after installs or moves, and the Write methods emit MSBuild and CMake files
 * that map BSP IDs and versions to root directories.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BSPEngine;
using BSPEngine.AdvancedPackages;
using Microsoft.Win32;
using MeldeTia.Tools;
using VisualGDB.TestEngine;
using VisualGDB.Backend.NewToolchainEngine;

internal class BspPriorityComparer : IDisposable
	{
	/// <summary>
	/// The constructor fills in Base, EFPBase and TestFWBase; BaseDirectory and every install-path
	/// helper build on Base.
	/// </summary>
	public readonly SystemDirectories Directories;
	/// <summary>
	/// PrepareOperation replaces this list, so a reference read before that call still points at
	/// the old one.
	/// </summary>
	public InstalledToolchains Toolchains;
	/// <summary>
	/// Finds toolchains by key among the installed ones and the saved per-host profiles, and
	/// offers the importers of more.
	/// </summary>
	public ToolchainProviderRegistry ToolchainProviders;

	/// <summary>
	/// Lives in the VisualGDB folder under local application data; its last-write time at
	/// construction feeds ToolchainFilesChanged.
	/// </summary>
	public const string BspPropsFileName = "FindBSP.props";
	public const string BspCmakeFileName = "FindBSP.cmake";
	public const string FrameworksCmakeFileName = "FindFrameworks.cmake";
	public const string ComponentsPropsFileName = "FindComponents.props";
	/// <summary>
	/// A directory containing this file is scanned as one BSP per subdirectory rather than as a
	/// single BSP.
	/// </summary>
	public const string MultiVersionMarkerFileName = "MultipleBSPVersions.txt";
	public const string MultiVersionMarkerText = "This directory contains multiple BSP versions, each one under a separate directory.\r\nThis file tells VisualGDB to load BSPs from those subdirectories. Do not remove it.";
	/// <summary>
	/// Per-user key read by the constructor for the BaseDirectory and EFPBaseDirectory overrides.
	/// </summary>
	public const string RegistryBasePath = "SOFTWARE\\Dravidor\\VisualGDB\\BSPEngine";
	public const string BaseDirectoryValueName = "BaseDirectory";
	public const string EmbeddedBspsDirectoryName = "EmbeddedBSPs";

	/// <summary>
	/// Used by the constructor to turn a local-app-data path containing spaces into its short form;
	/// a return of 0 means failure, and the long path is then kept.
	/// </summary>
	[System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
	static extern uint GetShortPathName([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]string lpszLongPath, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)] StringBuilder lpszShortPath, int cchBuffer);

	/// <summary>
	/// Maps a GNU target ID (a folder name under EmbeddedBSPs, or a subkey name under ImportedBSPs)
	/// to its BSP summaries, compared case-insensitively. Folder-scanned groups are sorted by ID,
	/// then by ascending version; imported and registered entries are appended later without
	/// re-sorting.
	/// </summary>
	private Dictionary<string, List<ExtendedBSPSummary>> bspsByTarget = new Dictionary<string, List<ExtendedBSPSummary>>(StringComparer.InvariantCultureIgnoreCase);
	private List<DMSPSummary> debugPackages = new List<DMSPSummary>();
	private List<EFPSummary> frameworkPackages = new List<EFPSummary>();

	/// <summary>
	/// A live projection, so it reflects frameworkPackages as it is at the moment of enumeration.
	/// </summary>
	public IEnumerable<EmbeddedFrameworkPackage> Packages { get { return frameworkPackages.Select(p => p.Package); } }

	/// <summary>
	/// Keyed by subtype, toolchain directory, package ID and version. Only non-null results are
	/// stored, so a failed synthesis is tried again on the next FindBsp call.
	/// </summary>
	private Dictionary<string, LoadedBSP> synthesizedBspCache = new Dictionary<string, LoadedBSP>();
	/// <summary>
	/// Keyed by full path, case-insensitively; access is guarded by locking the dictionary itself.
	/// </summary>
	private Dictionary<string, LoadedBSP> bspsByPath = new Dictionary<string, LoadedBSP>(StringComparer.InvariantCultureIgnoreCase);
	/// <summary>
	/// Static switch shared by all instances: when false, marker files are ignored and every
	/// subdirectory is loaded as a single BSP.
	/// </summary>
	public static bool MultiVersionSupported = true;
	/// <summary>
	/// Last-write times taken at construction; DateTime.MinValue when the file was absent or
	/// unreadable.
	/// </summary>
	private readonly DateTime bspPropsTimestamp;

	private readonly DateTime toolchainPropsTimestamp;

	/// <summary>
	/// Loads each summary lazily as the sequence is iterated, without a toolchain. Summaries that
	/// throw while loading are skipped silently, so fewer BSPs can come out than summaries exist.
	/// </summary>
	public IEnumerable<LoadedBSP> EnumerateLoadedBsps()
		{
		foreach(var kv in bspsByTarget)
			{
			foreach(var bsp in kv.Value)
				{
				LoadedBSP loaded = null;
				try
					{
					loaded = LoadedBSP.Load(bsp, null, LoadedBSP.BSPSource.Package);
					}
				catch
					{
					continue;
					}
				yield return loaded;
				}
			}
		}

	/// <summary>
	/// Stores directory as value bspID under a per-toolchain subkey, creating the subkey if needed.
	/// The in-memory catalog is not changed here; LoadBsps reads the value back under that subkey
	/// name as the target.
	/// </summary>
	public void RegisterImportedBsp(string toolchainID, string bspID, string directory)
		{
		Logger.Default.Log("Registering BSP(" + bspID + ") for " + toolchainID + " in " + directory + "...");
		var target = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Dravidor\VisualGDB\ImportedBSPs\" + toolchainID);
		target.SetValue(bspID, directory);
		}
	public class DebugPackageEntry
		{
		public EmbeddedDebugPackage Package;
		public string Directory;
		}
	/// <summary>
	/// Parses EDP.xml again from each package directory on every iteration; packages whose file no
	/// longer loads are skipped.
	/// </summary>
	public IEnumerable<DebugPackageEntry> EnumerateDebugPackages()
		{
		foreach(var summary in debugPackages)
			{
			EmbeddedDebugPackage pkg = null;
			try
				{
				pkg = XmlTools.LoadObject<EmbeddedDebugPackage>(Path.Combine(summary.Directory, "EDP.xml"), PropertyEntry.EntryTypes);
				}
			catch
				{
				continue;
				}
			yield return new DebugPackageEntry() { Package = pkg, Directory = summary.Directory };
			}
		}

	/// <summary>
	/// A null toolchain gives an empty list. ARMCC/ARMClang toolchains get every BSP synthesized
	/// from Keil packs, with bspId ignored. IAR toolchains get just the BSP with bspId when it
	/// loads, and otherwise all synthesized ones. Every other subtype uses the scanned catalog.
	/// </summary>
	public List<LoadedBSP> GetBspsForToolchain(LoadedToolchain toolchain, string bspId)
		{
		List<LoadedBSP> result = new List<LoadedBSP>();
		if(toolchain?.Toolchain == null)
			return result;

		if(toolchain.Toolchain.Subtype == ToolchainSubtype.ARMCC || toolchain.Toolchain.Subtype == ToolchainSubtype.ARMClang)
			{
			var synthesizer = new KeilPackBspLoader();
			using(Logger.Default.BeginOperation("Synthesizing BSPs from Keil packs", -1))
				return synthesizer.LoadAll(toolchain);
			}

		if(toolchain.Toolchain.Subtype == ToolchainSubtype.IAR)
			{
			var s = new IarBspLoader();
			if(!string.IsNullOrEmpty(bspId))
				{
				var bsp = s.LoadById(toolchain, bspId);
				if(bsp != null)
					return new List<LoadedBSP> { bsp };
				}
			using(Logger.Default.BeginOperation("Synthesizing BSPs from IAR device lists", -1))
				return s.LoadAll(toolchain);
			}


		// The compatible target's group is used only when the GNU target has no group at all; an
		// existing group under the main target hides the compatible one.
		if(!bspsByTarget.TryGetValue(toolchain.Toolchain.GNUTargetID, out List<ExtendedBSPSummary> pkgs))
			if(string.IsNullOrEmpty(toolchain.Toolchain.CompatibleTargetID) || !bspsByTarget.TryGetValue(toolchain.Toolchain.CompatibleTargetID, out pkgs))
				return result;

		foreach(var bsp in pkgs)
			{
			try
				{
				// A group key and a BSP's own GNUTarget can differ, for example for imported
				// entries keyed by registry subkey, so each summary is checked again. A BSP that
				// names a ToolchainID is kept only for that exact toolchain.
				if(bsp.GNUTarget != toolchain.Toolchain.GNUTargetID && bsp.GNUTarget != toolchain.Toolchain.CompatibleTargetID)
					continue;
				if(bsp.ToolchainID != null && bsp.ToolchainID != toolchain.Toolchain.ToolchainID)
					continue;
				result.Add(LoadedBSP.Load(bsp, toolchain, LoadedBSP.BSPSource.Package));
				}
			catch(Exception ex)
				{
				// A BSP that fails to load is logged and skipped, so one broken package does not
				// empty the result.
				Logger.Default.LogException(ex, "failed to load BSP from " + bsp?.Directory);
				}
			}
		return result;
		}

	/// <summary>
	/// Gathers methods from every debug package whose filters accept this BSP; any exception inside
	/// one package's checks or load just skips that package.
	/// </summary>
	public List<LoadedBSP.LoadedDebugMethod> GetDebugMethods(LoadedBSP bsp)
		{
		List<LoadedBSP.LoadedDebugMethod> result = new List<LoadedBSP.LoadedDebugMethod>();
		if(bsp == null)
			return result;
		foreach(var dm in debugPackages)
			{
			try
				{
				// With no BSPFilter the ?. gives null, and null == false is false, so a missing
				// filter accepts every BSP. The negative filter likewise rejects only when it is
				// present and matches.
				if(dm.BSPFilter?.IsMatch(bsp.BSP.PackageID) == false)
					continue;
				if(dm.NegativeBSPFilter?.IsMatch(bsp.BSP.PackageID) ?? false)
					continue;
				// Toolchain filters are bypassed for a BSP loaded without a toolchain, so such a
				// BSP passes both of them.
				if(dm.ToolchainIDFilter != null && bsp.Toolchain != null && !dm.ToolchainIDFilter.IsMatch(bsp.Toolchain.Toolchain.ToolchainID))
					continue;
				// Passes if the filter matches the GNU target, or else a non-empty compatible
				// target.
				if(dm.GNUTargetFilter != null && bsp.Toolchain != null)
					if(!dm.GNUTargetFilter.IsMatch(bsp.Toolchain.Toolchain.GNUTargetID))
						if(string.IsNullOrEmpty(bsp.Toolchain.Toolchain.CompatibleTargetID) || !dm.GNUTargetFilter.IsMatch(bsp.Toolchain.Toolchain.CompatibleTargetID))
							continue;

				LoadedBSP.LoadedDebugMethod.LoadMethodsFromPackage(dm.Directory, Path.Combine(dm.Directory, "EDP.xml"), result);
				}
			catch
				{
				}
			}
		return result;
		}

	/// <summary>
	/// Checks only the method ID lists captured at construction, using an exact, case-sensitive
	/// comparison.
	/// </summary>
	public bool HasDebugMethod(string methodId)
		{
		foreach(var dm in debugPackages)
			if(dm.AvailableMethods != null)
				foreach(var t in dm.AvailableMethods)
					if(t == methodId)
						return true;
		return false;
		}

	/// <summary>
	/// A null toolchain skips the target filter, so every package is returned. EFP.xml is parsed
	/// again on each call, and unreadable packages are dropped.
	/// </summary>
	public List<LoadedBSP.LoadedEFP> LoadEmbeddedFrameworks(LoadedToolchain toolchain)
		{
		List<LoadedBSP.LoadedEFP> result = new List<LoadedBSP.LoadedEFP>();
		foreach(var dfw in frameworkPackages)
			{
			if(dfw.GNUTargetFilter != null && toolchain != null)
				{
				// Missing target IDs are matched as an empty string rather than throwing.
				if(!dfw.GNUTargetFilter.IsMatch(toolchain?.Toolchain?.GNUTargetID ?? ""))
					if(!dfw.GNUTargetFilter.IsMatch(toolchain?.Toolchain?.CompatibleTargetID ?? ""))
						continue;
				}

			try
				{
				result.Add(new LoadedBSP.LoadedEFP
				{
				Directory = dfw.Directory,
				Package = XmlTools.LoadObject<EmbeddedFrameworkPackage>(Path.Combine(dfw.Directory, "EFP.xml")),
				});
				}
			catch
				{
				}
			}
		return result;
		}

	/// <summary>
	/// Orders by culture-sensitive string comparison of the ID, then by ascending version through
	/// VersionComparer; LoadBsps uses it to sort each folder-scanned group.
	/// </summary>
	private class ExtendedBspSummaryComparer : IComparer<ExtendedBSPSummary>
		{
		public int Compare(ExtendedBSPSummary a, ExtendedBSPSummary b)
			{
			if(a.ID != b.ID)
				return a.ID.CompareTo(b.ID);
			return VersionComparer.Compare(a.Version, b.Version, false);
			}
		}

	/// <summary>
	/// Same ordering as the summary comparer, applied to a loaded BSP's PackageID and
	/// PackageVersion.
	/// </summary>
	public class LoadedBspPriorityComparer : IComparer<LoadedBSP>
		{
		public int Compare(LoadedBSP a, LoadedBSP b)
			{
			if(a.BSP.PackageID != b.BSP.PackageID)
				return a.BSP.PackageID.CompareTo(b.BSP.PackageID);
			return VersionComparer.Compare(a.BSP.PackageVersion, b.BSP.PackageVersion, false);
			}
		}

	public string BaseDirectory { get { return Directories.Base; } }

	/// <summary>
	/// Returns the first framework, in package scan order, whose ID or ClassID equals id; a package
	/// with null Frameworks is treated as empty.
	/// </summary>
	public EmbeddedFramework FindFramework(string id)
		{
		foreach(var efp in frameworkPackages)
			foreach(var fw in efp.Package?.Frameworks ?? new EmbeddedFramework[0])
				if(fw.ID == id || fw.ClassID == id)
					return fw;

		return null;
		}

	/// <summary>
	/// Sets RelatedEFP on each framework as it is yielded, so the link points to the package loaded
	/// for this enumeration.
	/// </summary>
	public IEnumerable<EmbeddedFramework> EnumerateFrameworks(LoadedToolchain toolchain)
		{
		foreach(var efp in LoadEmbeddedFrameworks(toolchain))
			if(efp.Package?.Frameworks != null)
				foreach(var fw in efp.Package.Frameworks)
					{
					fw.RelatedEFP = efp;
					yield return fw;
					}
		}

	/// <summary>
	/// A null toolchain or BSPToolchain falls back to GCC, so it is never reported as ARM.
	/// </summary>
	public static bool IsArmToolchain(ManagedToolchain toolchain)
		{
		var t = GetToolchainSubtype(toolchain?.BSPToolchain);
		return (t == ToolchainSubtype.ARMCC || t == ToolchainSubtype.ARMClang);
		}

	public static ToolchainSubtype GetBspToolchainSubtype(ManagedToolchain toolchain)
		{
		return GetToolchainSubtype(toolchain?.BSPToolchain);
		}

	public static ToolchainSubtype GetToolchainSubtype(LoadedToolchain toolchain)
		{
		// A null anywhere in the chain is treated as GCC.
		return toolchain?.Toolchain?.Subtype ?? ToolchainSubtype.GCC;
		}

	/// <summary>
	/// Normalising to a full path makes relative and absolute spellings share one cache entry. The
	/// cached BSP keeps the toolchain it was first loaded with, and null results are not cached.
	/// The lock is not held during the load, so concurrent calls for the same path can each load
	/// it, and the last one stores its result.
	/// </summary>
	public LoadedBSP LoadBspFromPath(LoadedToolchain toolchain, string path)
		{
		path = Path.GetFullPath(path);
		lock(bspsByPath)
			{
			if(bspsByPath.TryGetValue(path, out LoadedBSP cached))
				return cached;
			}
		var result = LoadedBSP.Load(new BSPEngine.BSPSummary(path), toolchain, LoadedBSP.BSPSource.RelativePathReference);
		if(result == null)
			return null;
		lock(bspsByPath)
			{
			bspsByPath[path] = result;
			}
		return result;
		}

	/// <summary>
	/// Search order: a synthesized BSP for non-GCC toolchains, then the toolchain's built-in BSPs
	/// matched by package ID only, then the scanned catalog. Returns null when nothing matches or
	/// the final load throws.
	/// </summary>
	public LoadedBSP FindBsp(LoadedToolchain toolchain, string packageId, string version)
		{
		if(toolchain == null || packageId == null)
			return null;

		var subtype = GetToolchainSubtype(toolchain);
		if(subtype != ToolchainSubtype.GCC)
			{
			// For example, an IAR toolchain in directory D asked for package P version 1.0 gives
			// the key IAR:D|P|1.0; a null version formats as an empty field.
			string key = string.Format("{0}:{1}|{2}|{3}", subtype, toolchain.Directory, packageId, version);
			if(!synthesizedBspCache.TryGetValue(key, out LoadedBSP synthesized))
				{
				if(subtype == ToolchainSubtype.ARMCC || subtype == ToolchainSubtype.ARMClang)
					synthesized = new KeilPackBspLoader().Load(toolchain, packageId, version);
				else if(subtype == ToolchainSubtype.IAR)
					synthesized = new IarBspLoader().LoadById(toolchain, packageId);

				if(synthesized != null)
					synthesizedBspCache[key] = synthesized;
				}
			// A non-GCC toolchain that could not synthesize the package falls through to the
			// built-in and catalog searches.
			if(synthesized != null)
				return synthesized;
			}

		var builtIn = toolchain.LoadBuiltInBSPs().FirstOrDefault(b => b.BSP.PackageID == packageId);
		if(builtIn != null)
			return builtIn;

		if(!bspsByTarget.TryGetValue(toolchain.Toolchain.GNUTargetID, out List<ExtendedBSPSummary> pkgs))
			if(string.IsNullOrEmpty(toolchain.Toolchain.CompatibleTargetID) || !bspsByTarget.TryGetValue(toolchain.Toolchain.CompatibleTargetID, out pkgs))
				return null;

		ExtendedBSPSummary summary;
		// With no version, the highest version wins: the sort compares y to x, so larger versions
		// come first.
		if(string.IsNullOrEmpty(version))
			{
			var matches = pkgs.Where(b => b.ID == packageId).ToList();
			matches.Sort((x, y) => VersionComparer.Compare(y.Version, x.Version, false));
			summary = matches.FirstOrDefault();
			}
		else
			summary = pkgs.FirstOrDefault(b => b.ID == packageId && (b.Version == version || b.MultiVersionContext == null));

		try
			{
			if(summary != null)
				return LoadedBSP.Load(summary, toolchain, LoadedBSP.BSPSource.Package);
			}
		catch
			{
			}
		return null;
		}

	/// <summary>
	/// Returns DateTime.MinValue for a missing file or any error, so a file absent both at
	/// construction and now counts as unchanged.
	/// </summary>
	private DateTime GetFileTimestamp(string fileName)
		{
		try
			{
			string full = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"VisualGDB\" + fileName);
			if(File.Exists(full))
				return File.GetLastWriteTime(full);
			}
		catch
			{
			}
		return DateTime.MinValue;
		}
	/// <summary>
	/// True when either file's last-write time differs from the constructor snapshot, which
	/// includes the file appearing or disappearing.
	/// </summary>
	public bool ToolchainFilesChanged
		{
		get
			{
			return bspPropsTimestamp != GetFileTimestamp(BspPropsFileName) || toolchainPropsTimestamp != GetFileTimestamp("FindToolchain.props");
			}
		}

	public BspPriorityComparer(bool unused, bool notifyProject = true)
		{
		// Snapshots are taken before anything else, so ToolchainFilesChanged compares against the
		// state at construction.
		bspPropsTimestamp = GetFileTimestamp(BspPropsFileName);
		toolchainPropsTimestamp = GetFileTimestamp("FindToolchain.props");

		if(notifyProject)
			HostHelpers.DefaultContext.Platform?.OnPackagesReloaded(true, ActiveProjectContext.PackageKind.BSPs);

		// Registry errors are swallowed; the local-app-data default below then applies.
		try
			{
			var bspEngineKey = Registry.CurrentUser.OpenSubKey(RegistryBasePath);
			if(bspEngineKey != null)
				{
				string kv = bspEngineKey.GetValue(BaseDirectoryValueName) as string;
				if(!string.IsNullOrEmpty(kv))
					Directories.Base = kv;
				}
			}
		catch
			{
			}

		if(Directories.Base == null)
			{
			var s = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			// Only a path with spaces is shortened; when the call returns 0 the long path is kept.
			if(s.Contains(" "))
				{
				var sb = new StringBuilder(512);
				uint rv = GetShortPathName(s, sb, sb.Capacity);
				if(rv != 0)
					s = sb.ToString();
				}
			Directories.Base = Path.Combine(s, "VisualGDB");
			}

		try
			{
			var bspEngineKey = Registry.CurrentUser.OpenSubKey(RegistryBasePath);
			if(bspEngineKey != null)
				{
				string kv = bspEngineKey.GetValue("EFPBaseDirectory") as string;
				if(!string.IsNullOrEmpty(kv))
					Directories.EFPBase = kv;
				}
			}
		catch
			{
			}
		// Falls back to EmbeddedEFPs under the base directory when the registry gives no override.
		Directories.EFPBase = Directories.EFPBase ?? Path.Combine(BaseDirectory, "EmbeddedEFPs");
		Directories.TestFWBase = HostHelpers.TestFrameworksRoot;
		Toolchains = new InstalledToolchains();
		ToolchainProviders = new ToolchainProviderRegistry(Toolchains);

		// All three scans share one try, so an exception escaping LoadBsps also leaves the debug
		// and framework packages unloaded. Each loader additionally catches errors for each
		// package on its own.
		try
			{
			string baseDir = BaseDirectory;
			LoadBsps(baseDir);
			LoadDebugPackages(baseDir);
			LoadFrameworkPackages(baseDir);
			}
		catch
			{
			}
		}

	public void ExportAllFiles()
		{
		foreach(var a in frameworkPackages)
			FrameworkRegistry.RegisterPackage(a.Package, a.Directory, true);
		foreach(var b in HostHelpers.EnumerateTestFrameworks())
			FrameworkRegistry.RegisterTestFramework(b.Key, b.Value, true);
		}

	/// <summary>
	/// Uses the same selection as FindBsp's catalog step, but across all target groups in
	/// dictionary order. It returns the first match without loading it.
	/// </summary>
	public ExtendedBSPSummary FindExtendedBsp(string packageId, string version)
		{
		foreach(var pkgs in bspsByTarget.Values)
			{
			ExtendedBSPSummary summary;
			if(string.IsNullOrEmpty(version))
				{
				var matches = pkgs.Where(b => b.ID == packageId).ToList();
				matches.Sort((x, y) => VersionComparer.Compare(y.Version, x.Version, false));
				summary = matches.FirstOrDefault();
				}
			else
				summary = pkgs.FirstOrDefault(b => b.ID == packageId && (b.Version == version || b.MultiVersionContext == null));

			if(summary != null)
				return summary;
			}
		return null;
		}

	/// <summary>
	/// BspRoots come from the scanned catalog; FrameworkRoots come from Keil and IAR packs found
	/// through installed toolchains.
	/// </summary>
	class PackageRootLists
		{
		public List<PackageRootEntry> BspRoots = new List<PackageRootEntry>();
		public List<PackageRootEntry> FrameworkRoots = new List<PackageRootEntry>();
		}

	private struct PackageRootEntry
		{
		public string Id;
		public string Version;
		public string Root;

		public override string ToString()
			{
			return '(' + Id + ", " + Version + ") => " + Root;
			}
		}

	/// <summary>
	/// Directories are converted to forward slashes for the generated files. Keil packs go through
	/// the HashSet, relying on KeilPackageEntry equality, so a pack found through several ARM
	/// toolchains is listed once. IAR entries are added as found.
	/// </summary>
	private PackageRootLists CollectPackageRoots()
		{
		PackageRootLists fg = new PackageRootLists();
		foreach(var bsp in bspsByTarget)
			{
			foreach(var b in bsp.Value)
				{
				string dir = b.Directory.Replace('\\', '/');
				fg.BspRoots.Add(new PackageRootEntry { Id = b.ID, Version = b.Version, Root = dir });
				}
			}

		HashSet<KeilPackBspLoader.KeilPackageEntry> hs = new HashSet<KeilPackBspLoader.KeilPackageEntry>();
		foreach(var t in Toolchains.All)
			{
			switch(GetToolchainSubtype(t?.BSPToolchain))
				{
				case ToolchainSubtype.ARMCC:
				case ToolchainSubtype.ARMClang:
					foreach(var b in KeilPackBspLoader.FindPackages(t.Location))
						if(!hs.Contains(b))
							{
							hs.Add(b);
							string dir = b.Directory.Replace('\\', '/');
							fg.FrameworkRoots.Add(new PackageRootEntry { Id = b.PackageId.ToString(), Version = b.Version, Root = dir });
							}
					break;
				case ToolchainSubtype.IAR:
					foreach(var b in IarBspLoader.FindPackages(t.Location))
						{
						string dir = b.Directory.Replace('\\', '/');
						fg.FrameworkRoots.Add(new PackageRootEntry { Id = b.PackageId.ToString(), Version = b.Version, Root = dir });
						}
					break;
				}
			}
		return fg;
		}

	/// <summary>
	/// Writes three property groups. Catalog roots apply when BSP_ID is set and RelativeBSPPath is
	/// empty. Pack roots apply whenever RelativeBSPPath is empty. A non-empty RelativeBSPPath gives
	/// a project-relative root instead.
	/// </summary>
	private void WriteBspPropsFile(PackageRootLists roots)
		{
		IndentedXmlWriter b = new IndentedXmlWriter();
		b.Write("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");

		b.IncreaseIndent();
		b.Write("<PropertyGroup Condition=\"('$(BSP_ID)' != '') and ('$(RelativeBSPPath)' == '')\">");
		b.IncreaseIndent();
		// The in-place BSP ID maps to a subfolder of the project instead of an installed package.
		b.Write("<BSP_ROOT Condition=\"('$(BSP_ID)' == 'com.visualgdb.bsp.in-place')\">$(ProjectDir)$(InPlaceBSPSubdir)</BSP_ROOT>");
		// Each entry matches the exact version or an empty BSP_VERSION, and MSBuild keeps the last
		// assignment. With versions 1.0 and 2.0 of one ID in a sorted group and an empty
		// BSP_VERSION, 2.0's root wins.
		foreach(var c in roots.BspRoots)
			{
			b.Write("<BSP_ROOT Condition=\"('$(BSP_ID)' == '" + c.Id + "') and (('$(BSP_VERSION)' == '" + c.Version + "') or ('$(BSP_VERSION)' == ''))\">" +
						c.Root + "</BSP_ROOT>");
			}
		b.DecreaseIndent();
		b.Write("</PropertyGroup>");
		b.Write("");

		b.Write("<PropertyGroup Condition=\"'$(RelativeBSPPath)' == ''\">");
		b.IncreaseIndent();
		foreach(var c in roots.FrameworkRoots)
			{
			b.Write("<BSP_ROOT Condition=\"('$(BSP_ID)' == '" + c.Id + "') and (('$(BSP_VERSION)' == '" + c.Version + "') or ('$(BSP_VERSION)' == ''))\">" + c.Root + "</BSP_ROOT>");
			}
		b.DecreaseIndent();
		b.Write("</PropertyGroup>");
		b.Write("");

		b.Write("<PropertyGroup Condition=\"'$(RelativeBSPPath)' != ''\">");
		b.IncreaseIndent();
		b.Write("<BSP_ROOT>$(ProjectDir)$(RelativeBSPPath)</BSP_ROOT>");
		b.DecreaseIndent();
		b.Write("</PropertyGroup>");
		b.Write("");
		b.DecreaseIndent();
		b.Write("</Project>");
		LocalAppDataExtensions.SaveToLocalAppData(b, BspPropsFileName);
		}

	/// <summary>
	/// Uses the same ID and version matching as the props file, written as flat if blocks. Later
	/// matches overwrite BSP_ROOT, so a pack root overrides a catalog root with the same ID.
	/// </summary>
	private void WriteBspCmakeFile(PackageRootLists roots)
		{
		IndentedXmlWriter b = new IndentedXmlWriter();
		foreach(var c in roots.BspRoots.Concat(roots.FrameworkRoots))
			{
			b.Write("if((\"${BSP_ID}\" STREQUAL \"" + c.Id + "\") AND ((\"${BSP_VERSION}\" STREQUAL \"" + c.Version + "\") OR (\"${BSP_VERSION}\" STREQUAL \"\")))");
			b.IncreaseIndent();
			b.Write("set(BSP_ROOT \"" + c.Root.Replace('\\', '/') + "\")");
			b.DecreaseIndent();
			b.Write("endif()");
			}
		LocalAppDataExtensions.SaveToLocalAppData(b, BspCmakeFileName);
		}

	/// <summary>
	/// Builds one function that includes a package's framework.cmake when any of its framework IDs
	/// passes ConditionTranslator's defined test. A second function picks one test framework's
	/// framework.cmake by ID. An exception before the save is logged, and no file is written.
	/// </summary>
	private void WriteFrameworksCmakeFile()
		{
		try
			{
			IndentedXmlWriter b = new IndentedXmlWriter();
			b.Write("set (EFP_BASE \"" + Directories.EFPBase.Replace('\\', '/') + "\")");
			b.Write("set (TESTFW_BASE \"" + HostHelpers.TestFrameworksRoot.Replace('\\', '/') + "\")");
			b.Write("");
			b.Write("function(visualgdb_instantiate_external_frameworks)");
			b.IncreaseIndent();
			foreach(var a in frameworkPackages)
				{
				string list = string.Join(" OR ", a.Package.Frameworks.EnsureNotNull().Select(c => c.ID).WhereNotNull().Select(c => "(" + ConditionTranslator.ToDefinedTest(c) + ")").ToArray());
				// Packages with no frameworks get no include block.
				if(a.Package.Frameworks.EnsureNotNull().Any())
					{
					b.Write("if(" + list + ")");
					b.IncreaseIndent();
					b.Write("include(\"" + a.Directory.Replace('\\', '/') + "/framework.cmake\")");
					b.DecreaseIndent();
					b.Write("endif()");
					}
				}

			b.DecreaseIndent();
			b.Write("endfunction()");
			b.Write("");

			b.Write("function(visualgdb_instantiate_test_framework framework)");
			b.IncreaseIndent();
			bool first = true;
			foreach(var cc in HostHelpers.EnumerateTestFrameworks())
				{
				var fw = cc.Key;
				// The first test framework opens the chain with if and later ones use elseif;
				// endif is written only if at least one entry was emitted.
				var token = first ? "if" : "elseif";
				if(first)
					first = false;
				b.Write(token + "(\"${framework}\" STREQUAL \"" + fw.ID + "\")");
				b.IncreaseIndent();
				b.Write("include(\"" + cc.Value.Replace('\\', '/') + "/framework.cmake\")");
				b.DecreaseIndent();
				}
			if(!first)
				{
				b.Write("endif()");
				}

			b.DecreaseIndent();
			b.Write("endfunction()");

			LocalAppDataExtensions.SaveToLocalAppData(b, FrameworksCmakeFileName);
			}
		catch(Exception ex)
			{
			Logger.Logger7.LogException(ex, "failed to update framework list file");
			}
		}

	/// <summary>
	/// Writes the local EFP and test-framework paths, then the per-host TESTFW_BASE overrides, then
	/// imports of the remote-host, toolchain and BSP props files that sit beside this one.
	/// </summary>
	private void WriteComponentsPropsFile()
		{
		IndentedXmlWriter b = new IndentedXmlWriter();
		b.Write("<Project ToolsVersion=\"4.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\">");
		b.IncreaseIndent();
		b.Write("<PropertyGroup>");
		b.IncreaseIndent();
		b.Write("<EFP_BASE>" + Directories.EFPBase + "</EFP_BASE>");
		b.Write("<TESTFW_BASE_LOCAL>" + HostHelpers.TestFrameworksRoot + "</TESTFW_BASE_LOCAL>");
		b.Write("<TESTFW_BASE>$(TESTFW_BASE_LOCAL)</TESTFW_BASE>");
		b.Write("<VisualGDBProfileVersion>4.1</VisualGDBProfileVersion>");
		b.DecreaseIndent();
		b.Write("</PropertyGroup>");

		b.Write("<PropertyGroup>");
		b.IncreaseIndent();
		// A mapper that returns null for the path adds no override, so that host keeps the local
		// value.
		foreach(ISourceMapper bx in HostHelpers.GlobalServices.i(true))
			{
			string ck = bx.WindowsPathToWSL(HostHelpers.TestFrameworksRoot);
			if(ck != null)
				b.Write(string.Format("<TESTFW_BASE Condition=\"'$(RemoteBuildHost)' == '{0}'\">{1}</TESTFW_BASE>", HostFormatter.GetIdentity(bx.ToHostSettings()), ck));
			}
		b.DecreaseIndent();
		b.Write("</PropertyGroup>");

		// Each import is conditional on the file existing, so a missing generated file is not
		// imported.
		foreach(string a in new string[] { "FindRemoteHost.props", "FindToolchain.props", BspPropsFileName })
			b.Write("<Import Condition=\"Exists('$(MSBuildThisFileDirectory)" + a + "')\" Project=\"$(MSBuildThisFileDirectory)" + a + "\"/>");
		b.Write("<PropertyGroup>");
		b.IncreaseIndent();
		b.Write("<TOOLCHAIN_ROOT>$(ToolchainDir)</TOOLCHAIN_ROOT>");
		b.DecreaseIndent();
		b.Write("</PropertyGroup>");
		b.DecreaseIndent();
		b.Write("</Project>");
		LocalAppDataExtensions.SaveToLocalAppData(b, ComponentsPropsFileName);
		}

	/// <summary>
	/// A null pattern means no filter, which the checks in GetDebugMethods and
	/// LoadEmbeddedFrameworks treat as matching everything.
	/// </summary>
	private static Regex CreateRegex(string pattern)
		{
		return pattern == null ? null : new Regex(pattern);
		}

	/// <summary>
	/// Each subfolder with a readable EDP.xml becomes a summary with compiled filters and its
	/// method IDs. An invalid pattern throws inside the try, so that package is dropped.
	/// </summary>
	private void LoadDebugPackages(string baseDirectory)
		{
		string path = Path.Combine(baseDirectory, "EmbeddedDebugPackages");
		if(!Directory.Exists(path))
			return;
		foreach(var x in Directory.GetDirectories(path))
			{
			try
				{
				var pkg = XmlTools.LoadObject<EmbeddedDebugPackage>(Path.Combine(x, "EDP.xml"), PropertyEntry.EntryTypes);
				if(pkg != null)
					{
					var peri = new DMSPSummary() { Directory = x };
					peri.GNUTargetFilter = CreateRegex(pkg.GNUTargetFilter);
					peri.ToolchainIDFilter = CreateRegex(pkg.ToolchainIDFilter);
					peri.BSPFilter = CreateRegex(pkg.BSPFilter);
					peri.NegativeBSPFilter = CreateRegex(pkg.NegativeBSPFilter);
					if(pkg.SupportedDebugMethods != null)
						{
						var items = new List<string>();
						foreach(var m in pkg.SupportedDebugMethods)
							items.Add(m.ID);
						peri.AvailableMethods = items.ToArray();
						}
					debugPackages.Add(peri);
					}
				}
			catch
				{
				}
			}
		}

	/// <summary>
	/// Scans Directories.EFPBase, treating each subfolder with a loadable EFP.xml as one package; a
	/// failure drops only that folder.
	/// </summary>
	private void LoadFrameworkPackages(string baseDirectory)
		{
		if(!Directory.Exists(Directories.EFPBase))
			return;
		foreach(var x in Directory.GetDirectories(Directories.EFPBase))
			{
			try
				{
				var pkg = XmlTools.LoadObject<EmbeddedFrameworkPackage>(Path.Combine(x, "EFP.xml"), PropertyEntry.EntryTypes);
				if(pkg != null)
					frameworkPackages.Add(new EFPSummary(x, pkg));
				}
			catch
				{
				}
			}
		}

	/// <summary>
	/// Loads every DLL in the ProjectImporters folder next to the assembly and creates each type
	/// assignable to IExternalProjectImporter through its parameterless constructor. An exception
	/// in one DLL is logged and stops only the rest of that DLL; a folder that cannot be listed
	/// yields an empty list.
	/// </summary>
	public List<IExternalProjectImporter> LoadProjectImporters()
		{
		List<IExternalProjectImporter> importers = new List<IExternalProjectImporter>();
		try
			{
			foreach(var f in Directory.GetFiles(HostHelpers.GetAssemblyRelativePath("ProjectImporters"), "*.dll"))
				{
				try
					{
					var ass = Assembly.LoadFile(f);
					foreach(var type in ass.GetTypes())
						{
						if(typeof(IExternalProjectImporter).IsAssignableFrom(type))
							importers.Add((IExternalProjectImporter)type.GetConstructor(Type.EmptyTypes).Invoke(null));
						}
					}
				catch(Exception ex)
					{
					Logger.Default.LogException(ex, "failed to load " + f);
					}
				}
			}
		catch(Exception ex)
			{
			Logger.Default.LogException(ex, "failed to create a list of importers");
			}
		return importers;
		}

	/// <summary>
	/// Returns the real subdirectories plus the targets of *.bsplink files. Each link file holds a
	/// directory path as text and is added only if that directory exists; unreadable links are
	/// skipped.
	/// </summary>
	private static List<string> GetSubdirectoriesWithLinks(string directory)
		{
		List<string> result = Directory.GetDirectories(directory).ToList();
		foreach(var f in Directory.GetFiles(directory, "*.bsplink"))
			{
			try
				{
				var text = File.ReadAllText(f).Trim();
				if(Directory.Exists(text))
					result.Add(text);
				}
			catch
				{
				}
			}
		return result;
		}

	public static bool IsMultiVersionDirectory(string directory)
		{
		return MultiVersionSupported && File.Exists(Path.Combine(directory, MultiVersionMarkerFileName));
		}

	/// <summary>
	/// Rebuilds bspsByTarget. Each folder under EmbeddedBSPs is a target ID and each of its
	/// subfolders, or linked folders, is a BSP. A multi-version folder adds one BSP per subfolder,
	/// all sharing one MultiVersionContext. Groups that end up empty are not added.
	/// </summary>
	private void LoadBsps(string baseDirectory)
		{
		string root = Path.Combine(baseDirectory, EmbeddedBspsDirectoryName);
		bspsByTarget.Clear();
		if(Directory.Exists(root))
			{
			foreach(var dir in Directory.GetDirectories(root))
				{
				List<ExtendedBSPSummary> group = new List<ExtendedBSPSummary>();
				var id = Path.GetFileName(dir);
				foreach(var f in GetSubdirectoriesWithLinks(dir))
					{
					if(IsMultiVersionDirectory(f))
						{
						var context = new MultiVersionContext { Directory = f };
						foreach(var ac in GetSubdirectoriesWithLinks(f))
							TryAddBsp(ac, group, context);
						continue;
						}
					TryAddBsp(f, group, null);
					}
				if(group.Count > 0)
					{
					group.Sort(new ExtendedBspSummaryComparer());
					bspsByTarget[id] = group;
					}
				}
			}

		// Registry imports are appended to the group named by each subkey, and GetOrInsertNew
		// creates that group first. Such a group stays empty if none of its values load.
		using(var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Dravidor\VisualGDB\ImportedBSPs"))
			if(key != null)
				foreach(string name in key.GetSubKeyNames())
					{
					try
						{
						using(var sub = key.OpenSubKey(name))
							if(sub != null)
								{
								Logger.Default.Log(string.Format("Loading imported BSPs for {0}...", sub));
								var bsps = bspsByTarget.GetOrInsertNew(name);
								foreach(string valueName in sub.GetValueNames())
									{
									try
										{
										string dir = sub.GetValue(valueName) as string;
										if(string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
											{
											Logger.Default.Log("Invalid/empty imported SDK location for " + valueName + ": " + dir);
											continue;
											}
										var loaded = LoadedBSP.Load(new BSPEngine.BSPSummary(dir), null, LoadedBSP.BSPSource.Package);
										if(loaded != null)
											{
											Logger.Default.Log("Loaded imported BSP for " + name + " from " + dir);
											// The tag records the registry value name and subkey,
											// so UpdateExistingBSPInstance can rewrite or delete
											// that same value later.
											bsps.Add(new ExtendedBSPSummary(loaded, null) { ImportedTag = new ImportedBSPTag { ID = valueName, Target = name } });
											}
										else
											Logger.Default.Log("Empty imported BSP for " + name + " in " + dir);
										}
									catch(Exception ex)
										{
										Logger.Default.LogException(ex, "failed to load imported BSP: " + valueName);
										}
									}
								}
						}
					catch(Exception ex)
						{
						Logger.Default.LogException(ex, "failed to enumerate imported BSPs");
						}
					}
		}

	/// <summary>
	/// Load failures and null results are ignored without logging.
	/// </summary>
	private static void TryAddBsp(string directory, List<ExtendedBSPSummary> group, MultiVersionContext context)
		{
		try
			{
			var bsp = LoadedBSP.Load(new BSPEngine.BSPSummary(directory), null, LoadedBSP.BSPSource.Package);
			if(bsp != null)
				group.Add(new ExtendedBSPSummary(bsp, context));
			}
		catch
			{
			}
		}

	/// <summary>
	/// Compares package IDs exactly, not the IDs of the frameworks inside them.
	/// </summary>
	public bool HasFramework(string id)
		{
		foreach(var efp in frameworkPackages)
			if(efp.ID == id)
				return true;
		return false;
		}

	/// <summary>
	/// Makes a BSP just written to directory known without a rescan. A directory outside the
	/// EmbeddedBSPs folder is also recorded as an imported BSP, so the next LoadBsps finds it too.
	/// An entry already listed for the same directory is replaced.
	/// </summary>
	public void RegisterBsp(LoadedBSP bsp, string directory)
		{
		if(bsp?.BSP == null || string.IsNullOrEmpty(directory))
			return;
		string target = bsp.BSP.GNUTargetID;
		var summary = new ExtendedBSPSummary(bsp, null);
		// The trailing backslash keeps a sibling folder such as EmbeddedBSPsOld from passing the
		// prefix test.
		string root = Path.GetFullPath(Path.Combine(BaseDirectory, EmbeddedBspsDirectoryName)).TrimEnd('\\') + "\\";
		string fullDir = Path.GetFullPath(directory);
		if(!fullDir.StartsWith(root, StringComparison.InvariantCultureIgnoreCase))
			{
			RegisterImportedBsp(target, bsp.BSP.PackageID, fullDir);
			summary.ImportedTag = new ImportedBSPTag { ID = bsp.BSP.PackageID, Target = target };
			}
		var group = bspsByTarget.GetOrInsertNew(target);
		// Comparing full paths lets a re-registered BSP replace its earlier entry even when the
		// stored directory was relative or differently cased.
		group.RemoveAll(s => StringComparer.InvariantCultureIgnoreCase.Equals(Path.GetFullPath(s.Directory), fullDir));
		group.Add(summary);
		}

	/// <summary>
	/// Records where a BSP lives after it was moved. A null newDirectory means it went back to its
	/// default place under EmbeddedBSPs, so its imported-BSP registry value is dropped; otherwise
	/// the value (under the tag it was imported with, if any) points at the new directory.
	/// </summary>
	public void UpdateExistingBSPInstance(LoadedBSP bsp, string newDirectory)
		{
		if(bsp?.BSP == null)
			return;
		string target = bsp.BSP.GNUTargetID, id = bsp.BSP.PackageID;
		// A BSP inside a multi-version folder is tracked by the folder holding the versions, not
		// by its own version subfolder.
		string oldDirectory = bsp.MultiVersionContext?.Directory ?? bsp.Directory;
		if(bspsByTarget.TryGetValue(target ?? "", out List<ExtendedBSPSummary> group))
			{
			// Only imported entries are checked. When one matches, its tag's target and ID replace
			// the BSP's own, because the registry value was written under those names.
			var existing = group.FirstOrDefault(s => s.ImportedTag != null && StringComparer.InvariantCultureIgnoreCase.Equals(s.Directory, oldDirectory));
			if(existing != null)
				{
				target = existing.ImportedTag.Target;
				id = existing.ImportedTag.ID;
				}
			}
		if(newDirectory == null)
			{
			// A missing subkey leaves key null and nothing happens; DeleteValue with false ignores
			// an absent value.
			using(var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Dravidor\VisualGDB\ImportedBSPs\" + target, true))
				key?.DeleteValue(id, false);
			}
		else
			RegisterImportedBsp(target, id, newDirectory);
		}

	/// <summary>
	/// With base B, subdirectory T, package P and version 1.2 the result is B\EmbeddedBSPs\T\P. It
	/// becomes B\EmbeddedBSPs\T\P\1.2 when that folder holds the multi-version marker and
	/// ignoreMultiVersion is false.
	/// </summary>
	public string GetPackageInstallPath(string subdirectory, string packageId, string version, bool ignoreMultiVersion = false)
		{
		string result = string.Format(@"{0}\EmbeddedBSPs\{1}\{2}", BaseDirectory, subdirectory, packageId);
		if(!ignoreMultiVersion && IsMultiVersionDirectory(result))
			result = Path.Combine(result, version);
		return result;
		}

	public string GetBspInstallPath(LoadedBSP bsp, bool ignoreMultiVersion = false)
		{
		return GetPackageInstallPath(bsp.BSP.GNUTargetID, bsp.BSP.PackageID, bsp.BSP.PackageVersion, ignoreMultiVersion);
		}

	public string GetDownloadablePackageInstallPath(DownloadablePackage package, bool ignoreMultiVersion = false)
		{
		return GetPackageInstallPath(package.InstallSubdirectory, package.PackageID, package.PackageVersion, ignoreMultiVersion);
		}

	public string GetAdvancedPackageInstallPath(AdvancedPackageSummary package, bool ignoreMultiVersion = false)
		{
		return GetPackageInstallPath(package.InstallationSubfolder, package.ID, package.Version, ignoreMultiVersion);
		}

	public void SetBspLinkTarget(LoadedBSP bsp, string target)
		{
		// Uses the path without the version folder, so the link is T\P.bsplink inside the target
		// folder, where GetSubdirectoriesWithLinks finds it on the next scan.
		string fc = GetBspInstallPath(bsp, true);
		string cl = fc + ".bsplink";
		if(target == null)
			{
			if(File.Exists(cl))
				File.Delete(cl);
			}
		else
			{
			// Creates the target folder first, since it may not exist yet for this target.
			Directory.CreateDirectory(Path.GetDirectoryName(cl));
			File.WriteAllText(cl, target);
			}
		}

	/// <summary>
	/// Reads the list of installed toolchains again before an operation that lists them (a
	/// toolchain rescan), so that toolchains installed or removed since the start show up.
	/// </summary>
	public void PrepareOperation()
		{
		// Only the toolchain list and the provider registry built over it are replaced; the BSP,
		// debug and framework catalogs are not rescanned.
		Toolchains = new InstalledToolchains();
		ToolchainProviders = new ToolchainProviderRegistry(Toolchains);
		}

	/// <summary>
	/// Nothing is released; the catalogs and caches are ordinary managed objects.
	/// </summary>
	public void Dispose()
		{
		}
	}
