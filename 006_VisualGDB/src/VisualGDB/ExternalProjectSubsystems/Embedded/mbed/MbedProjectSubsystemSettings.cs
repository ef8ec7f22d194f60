/*
 * Holds the XML-serialized project settings of an mbed project: the source directory plus mode
 * settings, stored under a fixed XML type name.
 */
using System.Xml.Serialization;
using VisualGDB.Backend;
using static VisualGDB.Backend.AdvancedProjectHelpers.StructuredPropertyPages;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    [XmlType("com.visualgdb.project.external.mbed")]
    public class MbedProjectSubsystemSettings : ExternalEmbeddedProjectSubsystemSettings
    {
        public string SourceDirectory;
        public MbedProjectModeSettings ProjectModeSettings;
    }
}
