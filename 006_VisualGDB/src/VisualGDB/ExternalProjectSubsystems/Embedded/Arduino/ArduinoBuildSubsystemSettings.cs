/*
 * Defines the XML-serialized Arduino build settings, which ArduinoBuildSubsystem reads for output,
 * libraries, macros and SPIFFS.
 */
using VisualGDB.Backend.Subsystems;
using VisualGDBProjectHelpers;
using System.Xml.Serialization;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	[XmlType("com.visualgdb.build.external.arduino")]
    public class ArduinoBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        /// <summary>
        /// The default output path is kept apart for each platform and configuration.
        /// </summary>
        public string OutputSubdirectory = "Output\\$(PlatformName.defuse)\\$(ConfigurationName.defuse)";
        public string[] AdditionalLibraryDirectories;
		public bool IgnoreNormalLibraryDirectories;
		public bool EnableVerboseBuild;
		public ArduinoPreprocessorMacros PreprocessorMacros;
		public string[] ExtraCompilerFlags;
		public string SPIFFSDirectory;
		/// <summary>
		/// Building the SPIFFS image is enabled by default.
		/// </summary>
		public bool AutoBuildSPIFFSPartition = true;
    }
}
