/*
 * Reads and unpacks project templates stored as package archives, where the entry named by
 * IndexEntryName holds the XML-serialized template object. FromPackage deserializes that entry and
 * records the archive path, and ExtractPackageContents later reopens that path to write every
 * other entry into a target directory. ExtractPackageContents therefore needs an instance produced
 * by FromPackage, because ArchivePath is only set there. Entry names pass through ExpandVariables
 * to substitute the project name, and IsWithinDirectory rejects any result that lands outside the
 * target directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Serialization;
using BSPEngine;
using VisualGDBProjectHelpers;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDB.Backend.Subsystems.Debugging;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDB.Linux_Packages;
using MeldeTia.Tools;

namespace VisualGDB.Backend
{
	[XmlInclude(typeof(EmbeddedUserProjectTemplate))]
	[XmlInclude(typeof(LinuxUserProjectTemplate))]
	public abstract partial class UserProjectTemplate
	{
		/// <summary>
		/// One file placed in a virtual folder of the template, with its build and project-name
		/// substitution flags.
		/// </summary>
		public struct FileReference
		{
			public string FileName;
			public bool IsExternal;
			public bool IsExcludedFromBuild;
			public bool SubstituteProjectName;
			public string ItemType;

			public override string ToString()
			{
				return FileName;
			}
		}

		/// <summary>
		/// These attributes let XmlSerializer read and write any derived settings class through the
		/// BuildSettings field, which is typed as this base class.
		/// </summary>
		[XmlInclude(typeof(CustomBuildSettingsTemplate))]
		[XmlInclude(typeof(MakeBuildSettingsTemplate))]
		[XmlInclude(typeof(CMakeBuildSettingsTemplate))]
		[XmlInclude(typeof(QMakeBuildSettingsTemplate))]
		[XmlInclude(typeof(MSBuildSettingsTemplate))]
		public class BuildSettingsTemplate
		{
			public ToolFlags Flags;
			public ProjectTargetType ProjectType;
		} 

		/// <summary>
		/// A node in the template's virtual folder tree; nesting is expressed through Subfolders.
		/// </summary>
		public class FolderContents
		{
			public string Name;
			public List<FolderContents> Subfolders = new List<FolderContents>();
			public List<FileReference> Files = new List<FileReference>();
		}

		public class CustomBuildSettingsTemplate : BuildSettingsTemplate
		{
			public BasicCustomBuildSubsystemSettings OptionalCustomBuildSettings;
		}

		public class MakeBuildSettingsTemplate : BuildSettingsTemplate
		{
		}

		public class MSBuildSettingsTemplate: BuildSettingsTemplate
		{
			public MSBuildRule[] Rules;
		}

		public class CMakeBuildSettingsTemplate : BuildSettingsTemplate
		{
			public CMakeBuildSubsystemSettings BuildSettings;
			public bool CMakeListsExported;
		}
		
		public class QMakeBuildSettingsTemplate : BuildSettingsTemplate
		{
			public QMakeBuildSubsystemSettings BuildSettings;
		}

		/// <summary>
		/// Package entry holding the serialized template; extraction skips it so it is not copied
		/// into the project.
		/// </summary>
		public const string IndexEntryName = "template.xml";

		public const string ProjectNameBaseMarker = "$$PROJECTNAMEBASE$$";
		public const string DefusedProjectNameBaseMarker = "$$PROJECTNAMEBASE_CPPID$$";

		//The defused marker is converted into the name as used for the project name base in C-based identifiers (e.g. while mangling function or variable names).

		[XmlIgnore]
		public string ArchivePath { get; private set; }

		public FolderContents RootVirtualFolder = new FolderContents();
		public BuildCustomizationSettings CustomBuild = new BuildCustomizationSettings(); 
		public DebugCustomizationSettings CustomDebug = new DebugCustomizationSettings(); 

		public BuildSettingsTemplate BuildSettings;
		public GDBStartup? ExtraStartupCommands = null;
		public DeviceTerminalSettingsEx DeviceTerminalSettings;
		public CustomShortcutSettings CustomShortcuts;
		public List<BuildVariable> UserDefinedVariables;
		public JalsaVioSettings? JalsaVio;

		/// <summary>
		/// XmlSerializer needs a parameterless constructor to deserialize the template.
		/// </summary>
		public UserProjectTemplate()
		{
		}

		/// <summary>
		/// Copies references to the settings objects rather than cloning them; BuildSettings and
		/// RootVirtualFolder are left for the caller to fill. If settings.Debug is null,
		/// ExtraStartupCommands stays null.
		/// </summary>
		public UserProjectTemplate(VisualGDBProjectSettings2 settings)
		{
			CustomBuild = settings.CustomBuild;
			CustomDebug = settings.CustomDebug;
			ExtraStartupCommands = settings.Debug?.AdditionalStartupCommands;
			DeviceTerminalSettings = settings.DeviceTerminalSettings;
			CustomShortcuts = settings.CustomShortcuts;
			UserDefinedVariables = settings.UserDefinedVariables;
			JalsaVio = settings.JalsaVio;
		}

		public static UserProjectTemplate FromPackage(string fn)
		{
			using (var stream = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				PackageReader reader = new PackageReader(stream);
				var indexFileRef = reader.Files.FirstOrDefault(e => e.Name == IndexEntryName);
				// A missing index entry shows up as a null Name on the value FirstOrDefault
				// returns.
				if (indexFileRef.Name == null)
					throw new Exception("Invalid project template file");

				using (var ms = new MemoryStream())
				{
					reader.ExtractFile(indexFileRef, ms);
					// Rewinds after extraction so the deserializer reads from the start of the
					// buffer.
					ms.Seek(0, SeekOrigin.Begin);

					var res = XmlTools.LoadObjectFromStream<UserProjectTemplate>(ms);
					res.ArchivePath = fn;
					return res;
				}
			}
		}

		/// <summary>
		/// Case-insensitive, and only the first occurrence of each marker is replaced. For example,
		/// with projectName "Blink", "$$projectnamebase$$_main.c" becomes "Blink_main.c".
		/// </summary>
		public static string ExpandVariables(string str, string projectName)
		{
			var pos = str.IndexOf(ProjectNameBaseMarker, StringComparison.InvariantCultureIgnoreCase);

			if (pos != -1)
				str = str.Substring(0, pos) + projectName + str.Substring(pos + ProjectNameBaseMarker.Length);

			pos = str.IndexOf(DefusedProjectNameBaseMarker, StringComparison.InvariantCultureIgnoreCase);

			// The identifier form passes the name through SubstituteIllegalIdentifierCharacters so
			// the result can appear inside C identifiers.
			if (pos != -1)
				str = str.Substring(0, pos) + PathUtils.SubstituteIllegalIdentifierCharacters(projectName, PathUtils.NameKind.Identifier)
					+ str.Substring(pos + DefusedProjectNameBaseMarker.Length);

			return str;
		}

		public void ExtractPackageContents(string directory, string projectName)
		{
			using(var stream = new FileStream(ArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read))
			{
				PackageReader reader = new PackageReader(stream);
				foreach(var entry in reader.Files)
				{
					if (entry.Name == IndexEntryName)
						continue;

					// The expansion applies to the whole entry path, so directory names can carry
					// the project name as well.
					string realName = Path.Combine(directory, ExpandVariables(entry.Name, projectName));
					// Rejects entry names such as "../x" that would resolve outside the target
					// directory.
					if (!IsWithinDirectory(directory, realName))
						throw new Exception("Invalid project template file");
					if (entry.IsDirectory)
						Directory.CreateDirectory(realName);
					else
					{
						// Parent directories are created explicitly because a file entry may not
						// be preceded by entries for its directories.
						Directory.CreateDirectory(Path.GetDirectoryName(realName));
						// FileMode.Create overwrites any existing file of the same name.
						using(var output = new FileStream(realName, FileMode.Create, FileAccess.ReadWrite))
							reader.ExtractFile(entry, output);
					}
				}
			}
		}

		/// <summary>
		/// Compares the fully resolved paths case-insensitively and requires a separator after the
		/// root. This way "C:\proj2\a" is not treated as inside "C:\proj".
		/// </summary>
		private static bool IsWithinDirectory(string directory, string path)
		{
			char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
			// An empty or null directory is treated as the current directory, matching how
			// Path.Combine resolves relative entry names.
			string root = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory).TrimEnd(separators);
			string full = Path.GetFullPath(path).TrimEnd(separators);
			if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
				return true;
			return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// XmlType sets the type name under which the serializer records this derived template.
	/// </summary>
	[XmlType("com.visualgdb.project-template.embedded")]
	public class EmbeddedUserProjectTemplate : UserProjectTemplate
	{
		public EmbeddedDebugSubsystemSettings DebugSettings;
		public EmbeddedProfile Profile;
		public string DebugMethodPackageID;
		public string[] ReferencedEFPs;
		public EmbeddedUserProjectTemplate()
		{
		}
		public EmbeddedUserProjectTemplate(VisualGDBProjectSettings2 settings)
			: base(settings)
		{
		}
	}

	[XmlType("com.visualgdb.project-template.linux")]
	public class LinuxUserProjectTemplate : UserProjectTemplate
	{
		public LinuxProjectSubsystemSettings ProjectSettings;
		public ToolchainKey ToolchainID;
		public RemoteDebugSubsystemSettings DebugSettings;
		public TestableLinuxPackage[] RequiredPackages;
		public string DeploymentDir;

		public LinuxUserProjectTemplate()
		{
		}

		public LinuxUserProjectTemplate(VisualGDBProjectSettings2 settings)
			: base(settings)
		{
		}
	}
}
