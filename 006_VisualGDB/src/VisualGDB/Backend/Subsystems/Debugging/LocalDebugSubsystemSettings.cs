/*
 * Declares the local-debugging settings type, serialized under a fixed XML type name.
 */
namespace VisualGDB.Backend.Subsystems.Debugging
{
    [System.Xml.Serialization.XmlType("com.visualgdb.debug.local")]
    public class LocalDebugSubsystemSettings : DirectDebugSubsystemSettingsBase
    {
    }
}
