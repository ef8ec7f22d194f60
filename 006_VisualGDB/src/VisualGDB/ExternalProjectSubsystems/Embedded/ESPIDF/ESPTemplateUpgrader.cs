/*
 * Declares the XML-serialized settings for ESP-IDF projects. The subsystem settings type uses the
 * subsystem identifier as its XML type name and holds project-mode settings and test timeouts.
 * ESPIDFConfigurationDefinition describes one build configuration.
 */
using System.Xml;
using System.Xml.Serialization;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF
{
	[XmlType("com.visualgdb.project.external.esp-idf")]
	public class ESPIDFProjectSubsystemSettings : ExternalEmbeddedProjectSubsystemSettings
	{
		public ESPIDFProjectModeSettings ProjectModeSettings;
		public ESPIDFTestSettings TestSettings;
	}

	public class ESPIDFTestSettings
	{
		public int InitializationTimeout = 30;
		public int DefaultTestTimeout = 60;
		public int ApptraceInitializationTimeout = 5;
		public int FinalizationTimeout = 5;
	}

	public class ESPIDFConfigurationDefinition
	{
		public string Name;
		public string OutputSubdirectory;
		public string SDKConfigFile;
		public bool EnableVerboseBuild;
		public string ExtraMakeArguments;

		/// <summary>
		/// Returns Name, so anything that displays the object through ToString shows the
		/// configuration name, or null when Name is unset.
		/// </summary>
		public override string ToString()
		{
			return Name;
		}
	}


	public class ESPIDFProjectModeSettings : AdvancedProjectModeSettingsBase
	{
		public XmlElement Configurations;
		public HeaderScanMode HeaderScanMode = HeaderScanMode.SourceDirs;
	}
}
