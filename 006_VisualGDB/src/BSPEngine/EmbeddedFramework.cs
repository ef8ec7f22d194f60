using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace BSPEngine
{
	/// <summary>
	/// A framework (library) that a BSP or a framework package offers to projects.
	/// </summary>
	public class EmbeddedFramework
	{
		public string ID;
		/// <summary>
		/// Frameworks of one class are alternatives; a project takes one of them.
		/// </summary>
		public string ClassID;
		public string UserFriendlyName;
		public string ProjectFolderName;
		/// <summary>
		/// A short name unique among the frameworks of its BSP, for names made from framework IDs
		/// (CMake variables); null when the framework has none.
		/// </summary>
		public string ShortUniqueName;
		/// <summary>
		/// Matched against the MCU ID; null means every MCU.
		/// </summary>
		public string MCUFilterRegex;
		public string[] RequiredFrameworks;
		public string[] AdditionalSourceFiles;
		public string[] AdditionalHeaderFiles;
		public string[] AdditionalIncludeDirs;
		public string[] AdditionalForcedIncludes;
		public string[] AdditionalPreprocessorMacros;
		public string[] AdditionalLibraries;
		public SysVarEntry[] AdditionalSystemVars;
		public PropertyList ConfigurableProperties;
		public GeneratedConfigurationFile[] GeneratedConfigurationFiles;
		/// <summary>
		/// Named pieces that generated files merge or count; pieces of the same name from several
		/// frameworks add up.
		/// </summary>
		public GeneratedConfigurationFile[] GeneratedConfigurationFragments;
		/// <summary>
		/// Configuration files (e.g. a FreeRTOSConfig.h) that a project referencing the framework
		/// gets a copy of from a template, to edit as its own.
		/// </summary>
		public ConfigurationFileTemplate[] ConfigurationFileTemplates;

		/// <summary>
		/// The package the framework was loaded from, when it came from one.
		/// </summary>
		[XmlIgnore]
		public LoadedBSP.LoadedEFP RelatedEFP;

		/// <summary>
		/// The ID that lists of referenced frameworks hold: the class ID when the framework has
		/// one, since any framework of the class can take its place, else its own ID.
		/// </summary>
		public string IDForReferenceList => ClassID ?? ID;

		/// <summary>
		/// True when the framework has no MCU filter or the filter is found in the MCU ID (the same
		/// test the generated CMake files make with MATCHES).
		/// </summary>
		public bool IsCompatibleWithMCU(string mcuID)
		{
			if (string.IsNullOrEmpty(MCUFilterRegex))
				return true;
			return mcuID != null && Regex.IsMatch(mcuID, MCUFilterRegex);
		}

		/// <summary>
		/// A copy whose file, directory, macro and library lists are arrays of its own, so they can
		/// be rewritten in place without changing this framework; the other members are shared.
		/// </summary>
		public EmbeddedFramework Clone()
		{
			var copy = (EmbeddedFramework)MemberwiseClone();
			copy.RequiredFrameworks = (string[])RequiredFrameworks?.Clone();
			copy.AdditionalSourceFiles = (string[])AdditionalSourceFiles?.Clone();
			copy.AdditionalHeaderFiles = (string[])AdditionalHeaderFiles?.Clone();
			copy.AdditionalIncludeDirs = (string[])AdditionalIncludeDirs?.Clone();
			copy.AdditionalForcedIncludes = (string[])AdditionalForcedIncludes?.Clone();
			copy.AdditionalPreprocessorMacros = (string[])AdditionalPreprocessorMacros?.Clone();
			copy.AdditionalLibraries = (string[])AdditionalLibraries?.Clone();
			return copy;
		}

		public override string ToString() => UserFriendlyName ?? ID;
	}
}
