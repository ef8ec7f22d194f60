/*
 * Wraps one toolchain, which comes either from a loaded BSP toolchain or from a custom toolchain
 * definition, behind a single ComputedToolchain. It also supplies the display text, icon and
 * interactive deletion used in toolchain selection lists. Both public constructors chain into a
 * private one that builds Key and picks the per-toolchain app-data directory, and each then fills
 * only its own backing field. Members that need data missing from ComputedToolchain branch on
 * which backing field is set. Build code calls AdjustCommandLineAction to route commands through
 * Cygwin bash and merge environments, and RegisterToolchainRelatedVariables to publish paths and
 * versions as build variables.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using Dravidor;
using VisualGDB.Wizard.Toolchains;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using VisualGDBExtensibility;
using VisualGDBProjectHelpers;
using VisualGDB;

namespace VisualGDB.Backend.NewToolchainEngine
{
	public class ManagedToolchain : ILocalToolchain, ISelectableToolchain
	{
		public string RelatedAppDataDirectory;
		public readonly BSPEngine.LoadedToolchain BSPToolchain;
		public CustomToolchain CustomToolchain;
		public readonly ToolchainDefinition ComputedToolchain;
		public readonly BSPEngine.ToolchainSource Source;
		public readonly BSPEngine.ToolchainKey Key;

		public RemoteHostSettings RelatedHost;

		/// <summary>
		/// Null for Unix-system toolchains, otherwise the source directory.
		/// </summary>
		public string InPlacePropsDirectory => ComputedToolchain.UnixSystem ? null : Source.Directory;

		public const string ToolchainDefinitionFileDirectoryMarker = ".";

		public const string ToolchainNinjaVariable = "ToolchainNinja";

		public BSPEngine.ToolchainType Type => BSPToolchain?.Toolchain.ToolchainType ?? CustomToolchain.Type;

		/// <summary>
		/// Prefers the BSP toolchain name, then the custom toolchain's Name, then its Target, then
		/// fixed text.
		/// </summary>
		public string Name => BSPToolchain != null ? BSPToolchain.Toolchain.ToolchainName : (CustomToolchain?.Name ?? CustomToolchain.Target ?? "Custom Toolchain");

		public ToolchainFlags2 ExtraToolchainFlags
		{
			get
			{
				// ExtraFlags stays null if any link in the BSP chain is null, so custom toolchains
				// get no extra flags.
				ToolchainFlags2 result = new ToolchainFlags2
				{
					ExtraFlags = BSPToolchain?.Toolchain?.CompilationFlags?.COMMONFLAGS
				};

				// SysrootPath is set only when the BSP toolchain demands an explicit sysroot and
				// gives a non-empty relative path.
				if (BSPToolchain?.Toolchain?.RequiresExplicitSysrootSpecification == true)
				{
					if (!string.IsNullOrEmpty(BSPToolchain?.Toolchain?.RelativeSysrootPath))
						result.SysrootPath = BSPToolchain.Toolchain.RelativeSysrootPath;
				}

				return result;
			}
		}

		/// <summary>
		/// For non-Unix toolchains, writes the source directory into ToolchainLink.txt; the XML
		/// copy is optional.
		/// </summary>
		public void CreateLinkUnderLocalAppData(bool saveLocalCopyOfToolchainXML)
		{
			Directory.CreateDirectory(RelatedAppDataDirectory);
			if (!ComputedToolchain.UnixSystem)
				File.WriteAllText(Path.Combine(RelatedAppDataDirectory, "ToolchainLink.txt"), Location);
			if (saveLocalCopyOfToolchainXML)
				SaveXMLUnderLocalAppData();
		}

		/// <summary>
		/// A BSP toolchain takes priority and is saved as toolchain.xml; otherwise
		/// CustomToolchain.xml is written, and if neither is set only the directory is created.
		/// </summary>
		public void SaveXMLUnderLocalAppData()
		{
			Logger.Instance.WriteLine("Saving newly imported toolchain to " + RelatedAppDataDirectory + "...");
			Directory.CreateDirectory(RelatedAppDataDirectory);
			if (BSPToolchain != null)
				BSPEngine.XmlTools.SaveObject(BSPToolchain.Toolchain, Path.Combine(RelatedAppDataDirectory, "toolchain.xml"));
			else if (CustomToolchain != null)
				BSPEngine.XmlTools.SaveObject(CustomToolchain, Path.Combine(RelatedAppDataDirectory, "CustomToolchain.xml"));
		}

		public string Location => Source.Directory;

		/// <summary>
		/// An app-data source keeps its own directory; any other source maps to
		/// LocalApplicationData under ToolchainProfiles, keyed by host id (falling back to the
		/// local identity's id when null) and by a file-name-safe "id-version".
		/// </summary>
		private ManagedToolchain(BSPEngine.ToolchainSource source, string id, BSPEngine.ToolchainVersion version,
			HostFormatter.HostIdentity host)
		{
			Source = source;
			Key = new BSPEngine.ToolchainKey(id, version);

			var appdataSource = source as BSPEngine.ToolchainSource.AppdataDirectory;
			if (appdataSource != null)
				RelatedAppDataDirectory = appdataSource.AppdataDir;
			else
				RelatedAppDataDirectory = PathUtils.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
										  @"VisualGDB\VisualKernel", "ToolchainProfiles", host.Id ?? HostFormatter.GetIdentity(null).Id, PathUtils.MakeSafeName(id + "-" + version.ToString(), PathUtils.NameKind.FileName));
		}

		/// <summary>
		/// BSP toolchains always use the local Windows host identity, and ComputedToolchain is
		/// converted from the loaded toolchain.
		/// </summary>
		public ManagedToolchain(BSPEngine.LoadedToolchain toolchain)
			: this(toolchain.Source, toolchain.Toolchain.ToolchainID, toolchain.Toolchain.Version, HostFormatter.HostIdentity.LocalWindows)
		{
			BSPToolchain = toolchain ?? throw new ArgumentNullException(nameof(toolchain));
			ComputedToolchain = ToolchainDefinitionExtensions.ToToolchainDefinition(toolchain, false);
		}

		public ManagedToolchain(CustomToolchain toolchain, BSPEngine.ToolchainSource source, HostFormatter.HostIdentity hostKey)
			: this(source, toolchain.Toolchain.UniqueID, toolchain.Version, hostKey)
		{
			CustomToolchain = toolchain ?? throw new ArgumentNullException(nameof(toolchain));
			// A Location of "." is replaced by the source directory, which modifies the passed
			// definition in place.
			if (CustomToolchain.Toolchain?.Location == ToolchainDefinitionFileDirectoryMarker)
				CustomToolchain.Toolchain.Location = source.Directory;
			ComputedToolchain = toolchain.Toolchain;
		}

		public override string ToString()
		{
			if (string.IsNullOrEmpty(LocationHint))
				return Name;
			return Name + " " + LocationHint;
		}

		public string LocationHint
		{
			get
			{
				// Unix toolchains show the definition's own location in short display form; others
				// show the source directory.
				if (Location == null)
					return "";

				if (ComputedToolchain?.UnixSystem == true)
				{
					if (string.IsNullOrEmpty(ComputedToolchain.Location))
						return "";
					return "in " + PathHelper.GetShortestFormForDisplay(ComputedToolchain.Location);
				}

				return "in " + Location;
			}
		}

		public string SubstituteToolchainDir(string path)
		{
			// Slashes are normalized and case ignored only for the test, and the path's own suffix
			// is kept, e.g. Location "C:\SysGCC\arm" and path "c:/sysgcc/arm/bin/gcc.exe" give
			// "$(ToolchainDir)/bin/gcc.exe".
			if (path.Replace('/', '\\').StartsWith(Location.Replace('/', '\\'), StringComparison.InvariantCultureIgnoreCase))
				return "$(ToolchainDir)" + path.Substring(Location.Length);
			return path;
		}

		public string DetailLine
		{
			get
			{
				string result = "";
				// With no GDB version and a revision below 2, which includes every custom
				// toolchain, only "Version" plus the GCC version is shown; otherwise a nonzero
				// revision adds GCC, GDB and revision, and a zero revision shows GCC and GDB when
				// GCC is known.
				if (string.IsNullOrEmpty(BSPToolchain?.Toolchain?.GDBVersion) && ((BSPToolchain?.Toolchain?.Revision ?? 0) < 2))
					result = "Version " + Key.Version.GCC;
				else
				{
					if ((BSPToolchain?.Toolchain?.Revision ?? 0) != 0)
						result = string.Format("GCC {0}, GDB {1}, Revision {2}", Key.Version.GCC, Key.Version.GDB,
							BSPToolchain.Toolchain.Revision);
					else if (Key.Version.GCC != null)
						result = "GCC " + Key.Version.GCC + ", GDB " + Key.Version.GDB;
				}

				// Comments are appended after "; " when other text exists.
				if (BSPToolchain?.Toolchain?.Comments.IsNullOrEmpty() == false)
				{
					if (result != "")
						result += "; ";
					result += BSPToolchain.Toolchain.Comments;
				}
				if (result == "")
					result = "Tool versions are unknown";
				return result;
			}
		}

		public ToolchainIconType Icon
		{
			get
			{
				switch (Type)
				{
					case BSPEngine.ToolchainType.Windows:
						// A Windows toolchain flagged as Cygwin gets the Cygwin icon.
						if (ComputedToolchain?.IsCygwin == true)
							return ToolchainIconType.Cygwin;
						return ToolchainIconType.Windows;
					case BSPEngine.ToolchainType.Linux:
						return ToolchainIconType.Linux;
					case BSPEngine.ToolchainType.Embedded:
						return ToolchainIconType.Embedded;
					default:
						return ToolchainIconType.None;
				}
			}
		}

		public bool IsDeletable => Source.CanUnregister;

		public string UniqueID => Key.ID;

		public bool IsShared => CustomToolchain?.IsShared == true;

		public void DeleteInteractively()
		{
			try
			{
				bool deleteDir = false;
				// Unix-system toolchains skip the question; Cancel returns before anything is
				// unregistered.
				if (!ComputedToolchain.UnixSystem)
				{
					var result = MessageDialogs.AskYesNoCancel(
						"The toolchain will be removed from the list.\nDo you want to also physically delete the " + Location + " directory?");
					if (result == DialogResult.Cancel)
						return;
					else if (result == DialogResult.Yes)
						deleteDir = true;
				}

				// The toolchain is unregistered first, and the directory is then deleted under a
				// progress dialog.
				Source.Unregister();
				if (deleteDir)
				{
					HostHelpers.RunWithProgress(
						() =>
						{
							FileHelper.DeleteFiles(Location, null, false);
						},
						"Removing Toolchain Directory", "Removing directory " + Location + ".", true, null);
				}

				HostHelpers.InitializeStatics();
			}
			catch (Exception ex)
			{
				// Any failure is reported through a dialog rather than propagated.
				MessageDialogs.HandleException(ex);
			}
		}

		public void AdjustCommandLineAction(CommandLineAction action, CygwinShellMode? specificShellMode = null)
		{
			// An explicit shell mode overrides the toolchain's own; wrapping applies only to
			// non-Unix Cygwin toolchains whose mode is not DontUse.
			var shellMode = specificShellMode ?? ComputedToolchain.ShellMode;
			if (ComputedToolchain != null && shellMode != CygwinShellMode.DontUse && ComputedToolchain.IsCygwin &&
				!ComputedToolchain.UnixSystem)
			{
				string command = "";
				// For interactive bash the working directory becomes a leading cd and is cleared
				// from the action; a path not starting with "/" is converted to cygdrive or MinGW
				// form.
				if (shellMode == CygwinShellMode.InteractiveBash && !string.IsNullOrEmpty(action.WorkingDirectory))
				{
					string initialDir = action.WorkingDirectory;
					if (!initialDir.StartsWith("/"))
						initialDir = SourceDirMapping.ConvertWindowsLikePathToCygdriveOrMinGWForm(action.WorkingDirectory, true);
					command = "cd '" + initialDir + "' && ";
					action.WorkingDirectory = null;
				}

				// Only the original arguments are escaped, e.g. Command "make" with arguments -C
				// a\b "x" becomes -c "make -C a\\b \"x\"".
				action.Arguments = "-c \"" + command + action.Command + " " +
								   action.Arguments.Replace(@"\", @"\\")
									   .Replace("\"", "\\\"") + "\"";

				if (shellMode == CygwinShellMode.InteractiveBash)
					action.Arguments = "--login " + action.Arguments;

				// The command itself becomes bash.exe from the toolchain's bin directory.
				action.Command = ComputedToolchain.Location + @"\bin\bash.exe";
			}

			// The toolchain environment is merged whether or not the command was wrapped.
			var extraEnvironment = ComputedToolchain?.Environment;
			if (extraEnvironment != null)
				action.Environment = ModifiedEnvirionment.Merge(extraEnvironment, action.Environment, true);
		}

		/// <summary>
		/// ToolchainNinja is set only when Ninja is known, ToolchainCMake only for Unix systems
		/// (defaulting to "cmake"), and ToolchainMakeArgs is always empty.
		/// </summary>
		internal void RegisterToolchainRelatedVariables(BuildVariableResolver varMgr)
		{
			varMgr.SetVariable("ToolchainDir", Location);
			varMgr.SetVariable("ToolchainID", Key.ID);
			varMgr.SetVariable("ToolchainVersion", Key.Version.ToString());
			varMgr.SetVariable("ToolchainMake", ComputedToolchain.ConvertPathForExecution(ComputedToolchain.Make));
			if (!ComputedToolchain.Ninja.IsNullOrEmpty())
				varMgr.SetVariable(ToolchainNinjaVariable, ComputedToolchain.Ninja);
			if (ComputedToolchain.UnixSystem)
				varMgr.SetVariable("ToolchainCMake", ComputedToolchain.ConvertPathForExecution(ComputedToolchain.CMake ?? "cmake"));
			varMgr.SetVariable("ToolchainMakeArgs", "");
		}
	}
}
