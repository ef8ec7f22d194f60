/*
 * Holds the per-configuration Arduino extension settings: board, port, tool paths, extra arguments
 * and board properties.
 */
using VisualGDB.Backend.Subsystems;
using VisualGDBProjectHelpers;
using System.Xml.Serialization;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
	[XmlType("com.visualgdb.build.external.arduino.extension")]
	public class ArduinoBuildSubsystemSettingsExtension : BuildSubsystemSettingsExtensionBase
	{
		public string BoardID;
		public string COMPort;
		/// <summary>
		/// By default, Debug builds leave only the sketch unoptimized.
		/// </summary>
		public ArduinoComponentType DebugUnoptimizedComponentTypes = ArduinoComponentType.Sketch;
		public PropertyDictionary.KeyValue[] ExplicitToolPaths;
		public string[] ExtraBuildArgs;
		public PropertyDictionary Properties;
	}
}
