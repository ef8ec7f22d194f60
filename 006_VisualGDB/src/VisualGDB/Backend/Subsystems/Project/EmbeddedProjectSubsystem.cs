/*
 * Declares the embedded project settings that are serialized under the XML type name
 * "com.visualgdb.project.embedded", along with a class that pairs an array of IDs with a property
 * dictionary.
 */
using BSPEngine;
using Dravidor;
using System.Xml.Serialization;
using VisualGDB.Backend.Embedded.Keil;

namespace VisualGDB.Backend.Subsystems.Project
{
	[XmlType("com.visualgdb.project.embedded")]
	public class EmbeddedProjectSubsystemSettings : ProjectSubsystemSettingsBase, ILinuxSettingsSource
	{
		public bool ExportAdvancedBuildVariables;

		public bool SkipImportedProjectChecks;

		public string EmbeddedProfileFile;

		public EmbeddedMemoryListSource MemoryListSource;

		public string MemoryMapOverride;

		public string[] LinkerScriptIncludeSearchPath;

		/// <summary>
		/// XmlIgnore leaves this profile out of serialization, so it is not saved with the other
		/// settings.
		/// </summary>
		[XmlIgnore]
		public EmbeddedProfile QuickDebugProfile;

		public bool TroubleshootGeneratedConfigurationFiles;

		public PackVersionRecord[] SpecificPackVersions;

		/// <summary>
		/// XmlSerializer keeps this initializer value when the serialized data has no element for
		/// the field.
		/// </summary>
		public string MainSourceDirectory = "$(ProjectDir)";
	}

	public class ConfiguredFrameworkSet
	{
		public string[] IDs;
		public VisualGDBProjectHelpers.PropertyDictionary Config;
	}
}
