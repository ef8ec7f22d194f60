/*
 * Serialized settings of the Arduino subsystem, tagged with an XmlType equal to the factory's
 * SubsystemId and holding the sketch layout settings.
 */
using VisualGDBProjectHelpers;
using System.Xml.Serialization;
using Dravidor;
using VisualGDB.Backend.AdvancedProjectHelpers;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.Arduino
{
    [XmlType("com.visualgdb.project.external.arduino")]
    public class ArduinoProjectSubsystemSettings : ExternalEmbeddedProjectSubsystemSettings
    {
        public ArduinoProjectModeSettings ProjectModeSettings;
    }
}
