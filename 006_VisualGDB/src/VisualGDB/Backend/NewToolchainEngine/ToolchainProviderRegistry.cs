using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.Backend.NewToolchainEngine
{
	/// <summary>
	/// Where the toolchains the add-in can build with come from (HostHelpers.BspManager's
	/// ToolchainProviders): the toolchains installed on this computer, the toolchain profiles
	/// saved per host under the per-user data folder (imported and custom toolchains, also the
	/// ones of remote hosts), and the importers offered for Windows and Linux toolchains.
	/// </summary>
	public class ToolchainProviderRegistry
	{
		public const string ProfilesFolderName = "ToolchainProfiles";
		public const string CustomToolchainFileName = "CustomToolchain.xml";

		readonly InstalledToolchains installed;

		public ToolchainProviderRegistry(InstalledToolchains installed)
		{
			this.installed = installed;
		}

		/// <summary>
		/// Imports a MinGW toolchain of this computer.
		/// </summary>
		public BasicToolchainProviderBase PrimaryWindowsProvider { get; } = new CustomToolchainImporter(new MinGWLocator(), "Import a MinGW toolchain...", ToolchainProviderIcon.Windows, ToolchainType.Windows);

		/// <summary>
		/// Imports a Cygwin toolchain of this computer.
		/// </summary>
		public BasicToolchainProviderBase SecondaryWindowsProvider { get; } = new CustomToolchainImporter(new CygwinLocator(), "Import a Cygwin toolchain...", ToolchainProviderIcon.Cygwin, ToolchainType.Windows);

		/// <summary>
		/// Imports a cross-toolchain for Linux targets by locating its gdb.
		/// </summary>
		public BasicToolchainProviderBase LinuxProvider { get; } = new CustomToolchainImporter(new GdbToolchainProvider(ToolchainType.Linux), "Specify toolchain manually by locating gdb executable...", ToolchainProviderIcon.OpenFile, ToolchainType.Linux);

		/// <summary>
		/// The folder that holds the saved toolchain profiles of one host (this computer for a
		/// null or invalid host).
		/// </summary>
		public static string GetProfilesDirectory(RemoteHostSettings host)
		{
			var identity = HostFormatter.GetIdentity(RemoteHostSettings.IsValid(host) ? host : null);
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"VisualGDB\VisualKernel", ProfilesFolderName, identity.Id ?? HostFormatter.LocalHostId);
		}

		/// <summary>
		/// The toolchain profiles saved for a host: each subfolder holds a toolchain.xml (a BSP
		/// toolchain, located by its ToolchainLink.txt when its files are elsewhere) or a
		/// CustomToolchain.xml. Unreadable profiles are skipped.
		/// </summary>
		IEnumerable<ManagedToolchain> LoadProfiles(RemoteHostSettings host)
		{
			string root = GetProfilesDirectory(host);
			if (!Directory.Exists(root))
				yield break;
			var identity = HostFormatter.GetIdentity(RemoteHostSettings.IsValid(host) ? host : null);
			foreach (var dir in Directory.GetDirectories(root))
			{
				ManagedToolchain result = null;
				try
				{
					string customFile = Path.Combine(dir, CustomToolchainFileName);
					string linkFile = Path.Combine(dir, "ToolchainLink.txt");
					string location = File.Exists(linkFile) ? File.ReadAllText(linkFile).Trim() : dir;
					var source = new ToolchainSource.AppdataDirectory(dir, location);
					if (File.Exists(customFile))
					{
						var custom = XmlTools.LoadObject<CustomToolchain>(customFile);
						if (custom?.Toolchain != null)
							result = new ManagedToolchain(custom, source, identity) { RelatedHost = RemoteHostSettings.IsValid(host) ? host : null };
					}
					else if (File.Exists(Path.Combine(dir, LoadedToolchain.DefinitionFileName)))
					{
						Toolchain definition = XmlTools.LoadObject<Toolchain>(Path.Combine(dir, LoadedToolchain.DefinitionFileName));
						var loaded = LoadedToolchain.Load(source, definition);
						if (loaded != null)
							result = new ManagedToolchain(loaded);
					}
				}
				catch (Exception ex)
				{
					Logger.Instance.WriteLine("Failed to load the toolchain profile in " + dir + ": " + ex.Message);
				}
				if (result != null)
					yield return result;
			}
		}

		/// <summary>
		/// Every toolchain known for the host: for this computer the installed ones first, then
		/// the saved profiles (a profile of a toolchain already installed in the same folder is
		/// left out).
		/// </summary>
		public List<ManagedToolchain> GetAll(RemoteHostSettings host)
		{
			var result = new List<ManagedToolchain>();
			if (!RemoteHostSettings.IsValid(host) && installed != null)
				result.AddRange(installed.All);
			foreach (var profile in LoadProfiles(host))
			{
				if (result.Any(t => t.Key.ID == profile.Key.ID && string.Equals(t.Location, profile.Location, StringComparison.InvariantCultureIgnoreCase)))
					continue;
				result.Add(profile);
			}
			return result;
		}

		/// <summary>
		/// The toolchains of the given kind that can be chosen for the host, for toolchain
		/// selection lists.
		/// </summary>
		public IEnumerable<ISelectableToolchain> DiscoverToolchains(ToolchainType type, RemoteHostSettings host)
		{
			return GetAll(host).Where(t => t.Type == type).Cast<ISelectableToolchain>().ToList();
		}

		/// <summary>
		/// The toolchain with the key: the exact version when it is there, else (for a key without
		/// a version, or when that version is gone) the newest one with the ID. Null when none
		/// matches; the stage only matters to the callers (which decide whether that is an
		/// error).
		/// </summary>
		public ManagedToolchain Find(RemoteHostSettings host, ToolchainKey key, ToolchainType type, DeploymentStage stage)
		{
			if (key.ID == null)
				return null;
			var candidates = GetAll(host).Where(t => t.Key.ID == key.ID).ToList();
			if (candidates.Count == 0)
				return null;
			var ofType = candidates.Where(t => t.Type == type).ToList();
			if (ofType.Count > 0)
				candidates = ofType;
			var exact = candidates.FirstOrDefault(t => SameVersion(t.Key.Version, key.Version));
			if (exact != null)
				return exact;
			return Newest(candidates);
		}

		/// <summary>
		/// The installed BSP toolchain (one with a toolchain.xml) with the ID, the newest when
		/// several versions are installed; null when none is.
		/// </summary>
		public LoadedToolchain FindToolchain(string id)
		{
			if (string.IsNullOrEmpty(id))
				return null;
			return Newest(GetAll(null).Where(t => t.BSPToolchain != null && t.Key.ID == id))?.BSPToolchain;
		}

		/// <summary>
		/// The version a project that asks for the key should use on the host: the key itself
		/// when that toolchain is there; else the one the chooser picks among the installed
		/// versions with the same ID (without a chooser, the newest). An empty key when no
		/// version is there.
		/// </summary>
		public ToolchainKey SelectToolchainVersionForProject(ToolchainKey key, RemoteHostSettings host, ToolchainType type, Func<IList<ManagedToolchain>, ManagedToolchain> chooser)
		{
			var candidates = GetAll(host).Where(t => t.Key.ID == key.ID && t.Type == type).ToList();
			var exact = candidates.FirstOrDefault(t => SameVersion(t.Key.Version, key.Version));
			if (exact != null)
				return exact.Key;
			if (candidates.Count == 0)
				return default(ToolchainKey);
			var chosen = chooser != null ? chooser(candidates) : Newest(candidates);
			return chosen?.Key ?? default(ToolchainKey);
		}

		/// <summary>
		/// The key a project gets for a toolchain its settings define inline (saved before
		/// toolchains had IDs): the key of the known toolchain of that kind in the same folder,
		/// else a new unique ID made from the toolchain's name.
		/// </summary>
		public ToolchainKey GetKeyForInlineToolchain(RemoteHostSettings host, VisualGDB.Wizard.Toolchains.ToolchainDefinition toolchain, ToolchainType type)
		{
			if (toolchain == null)
				return default(ToolchainKey);
			var known = GetAll(host).FirstOrDefault(t => t.Type == type && toolchain.Location != null && string.Equals(t.Location?.TrimEnd('/', '\\'), toolchain.Location.TrimEnd('/', '\\'), StringComparison.InvariantCultureIgnoreCase));
			if (known != null)
				return known.Key;
			return new ToolchainKey(CreateUniqueKey(toolchain.Name, host), default(ToolchainVersion));
		}

		/// <summary>
		/// A toolchain ID made from a name that no toolchain known for the host has yet; a
		/// number is appended when the plain one is taken.
		/// </summary>
		public string CreateUniqueKey(string name, RemoteHostSettings host)
		{
			string baseId = "com.visualgdb.imported." + PathUtils.MakeSafeName(string.IsNullOrEmpty(name) ? "toolchain" : name, PathUtils.NameKind.FileName).Replace(' ', '_').ToLowerInvariant();
			var taken = new HashSet<string>(GetAll(host).Select(t => t.Key.ID).Where(id => id != null), StringComparer.InvariantCultureIgnoreCase);
			string id = baseId;
			for (int i = 2; taken.Contains(id); i++)
				id = baseId + "-" + i;
			return id;
		}

		/// <summary>
		/// A toolchain made from what an external embedded project tells about it (the folder of
		/// its binaries and their prefix): the installed toolchain in that folder when there is
		/// one, else a definition built from the gcc and gdb found there. Null when the folder
		/// has no gcc with that prefix.
		/// </summary>
		public LoadedToolchain GetExternalToolchain(ExternalEmbeddedSpecificIDEInfo info)
		{
			if (info?.ToolchainBinaryDir == null || info.ToolchainPrefix == null)
				return null;
			string binDir = info.ToolchainBinaryDir.TrimEnd('\\', '/');
			string root = Path.GetDirectoryName(binDir) ?? binDir;
			var existing = GetAll(null).FirstOrDefault(t => t.BSPToolchain != null && string.Equals(t.Location?.TrimEnd('\\', '/'), root, StringComparison.InvariantCultureIgnoreCase));
			if (existing != null)
				return existing.BSPToolchain;

			string gcc = Path.Combine(binDir, info.ToolchainPrefix + "gcc.exe");
			if (!File.Exists(gcc) && !File.Exists(Path.Combine(binDir, info.ToolchainPrefix + "gcc")))
				return null;
			var definition = new Toolchain
			{
				ToolchainID = "com.visualgdb.external." + info.ToolchainTargetID,
				ToolchainName = info.ToolchainTargetID,
				ToolchainType = ToolchainType.Embedded,
				Subtype = info.ToolchainSubtype,
				GNUTargetID = info.ToolchainTargetID,
				Prefix = info.ToolchainPrefix,
				BinaryDirectory = Path.GetFileName(binDir),
			};
			return LoadedToolchain.Load(new ToolchainSource.Other(root), definition);
		}

		static bool SameVersion(ToolchainVersion a, ToolchainVersion b)
		{
			return a.GCC == b.GCC && a.GDB == b.GDB && a.Revision == b.Revision;
		}

		static ManagedToolchain Newest(IEnumerable<ManagedToolchain> toolchains)
		{
			ManagedToolchain best = null;
			foreach (var t in toolchains)
				if (best == null || CompareVersions(t.Key.Version, best.Key.Version) > 0)
					best = t;
			return best;
		}

		/// <summary>
		/// Compares gcc versions part by part as numbers, then gdb versions, then revisions.
		/// </summary>
		static int CompareVersions(ToolchainVersion a, ToolchainVersion b)
		{
			int c = CompareDotted(a.GCC, b.GCC);
			if (c == 0)
				c = CompareDotted(a.GDB, b.GDB);
			if (c == 0)
				c = a.Revision.CompareTo(b.Revision);
			return c;
		}

		static int CompareDotted(string a, string b)
		{
			var pa = (a ?? "").Split('.');
			var pb = (b ?? "").Split('.');
			for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
			{
				string x = i < pa.Length ? pa[i] : "0", y = i < pb.Length ? pb[i] : "0";
				int c = int.TryParse(x, out int nx) && int.TryParse(y, out int ny) ? nx.CompareTo(ny) : string.CompareOrdinal(x, y);
				if (c != 0)
					return c;
			}
			return 0;
		}
	}
}
