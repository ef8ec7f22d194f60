using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// A toolchain's definition, read from toolchain.xml in its folder.
	/// </summary>
	public class Toolchain : ToolchainLoader
	{
		public string ToolchainName;
		public ToolchainType ToolchainType;
		public ToolchainSubtype Subtype;
		public string GNUTargetID;
		/// <summary>
		/// A second target ID whose BSPs this toolchain can use too.
		/// </summary>
		public string CompatibleTargetID;
		public string Prefix;
		public string BinaryDirectory;
		public string GCCVersion;
		public string GDBVersion;
		/// <summary>
		/// File names of the tools inside BinaryDirectory when they differ from Prefix + "gcc" etc.
		/// </summary>
		public string GCCExecutable;
		public string GXXExecutable;
		public string GDBExecutable;
		/// <summary>
		/// The programs that link and assemble, when they are not the C compiler.
		/// </summary>
		public string LDExecutable;
		public string ASExecutable;
		/// <summary>
		/// A command run on the target to check that its system image suits the toolchain, and the
		/// regex its output must match.
		/// </summary>
		public string TargetVersionCheckCommand;
		public string TargetVersionCheckRegex;
		/// <summary>
		/// Source packages that hold the sources of the toolchain's prebuilt libraries, so that
		/// the debugger can show them.
		/// </summary>
		public DownloadableSourcePackage[] SourcePackages;
		/// <summary>
		/// "NAME=value" entries added to the build environment.
		/// </summary>
		public string[] ExtraEnvironment;
		public ArgumentEscapingMode ArgumentEscapingMode;
		public int Revision;
		public string RelativeSysrootPath;
		public string RelativeCygwinRoot;
		public bool IsCygwinBased;
		public bool RequiresExplicitSysrootSpecification;
		public EmbeddedToolchainPathStyle PathStyle;
		public string EnvironmentSetupFile;
		public string[] AdditionalPathDirectories;
		public string[] Comments;
		public string Workarounds;
		public string CompatibleSDCardImage;
		public int TargetSpecificLayoutVersion;
		public ToolFlags CompilationFlags;
		/// <summary>
		/// BSP folders shipped inside the toolchain, relative to its folder.
		/// </summary>
		public string[] BuiltInBSPs;
		public PropertyList ConfigurableProperties;

		[XmlIgnore]
		public ToolchainVersion Version => new ToolchainVersion(GCCVersion, GDBVersion, Revision);

		public Toolchain ShallowClone() => (Toolchain)MemberwiseClone();
	}
}
