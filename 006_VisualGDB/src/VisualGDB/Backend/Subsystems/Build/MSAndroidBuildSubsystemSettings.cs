/*
 * XML-serialized msandroid build settings, which add only a project file name to the base
 * settings.
 */
using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Build
{
    [XmlType("com.visualgdb.build.msandroid")]
    public class MSAndroidBuildSubsystemSettings : BuildSubsystemSettingsBase
    {
        public string ProjectFileName;
    }
}
