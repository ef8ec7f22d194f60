/*
 * XML-serialized KEXT debug settings. The target location defaults to /tmp, and KDP settings start
 * as a non-null instance.
 */
using System.Xml.Serialization;
using VisualGDBProjectHelpers;
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Subsystems.Debugging
{
    [XmlType("com.visualgdb.debug.kext")]
    public class KEXTDebugSubsystemSettings : DebugSubsystemSettingsBase
    {
        public string TargetKEXTLocation = "/tmp";
        public KDPSettings KDPSettings = new KDPSettings();
    }
}
