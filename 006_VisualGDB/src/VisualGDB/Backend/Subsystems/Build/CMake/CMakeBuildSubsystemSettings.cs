/*
 * Declares two settings extensions for CMake builds that XmlSerializer can store. Each XmlType
 * attribute sets the XML type name used for its class, so changing either string changes the
 * stored form.
 */
using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Build.CMake;

[XmlType("com.visualgdb.build.external.esp-idf.cmake.extension")]
public class ESPIDFCMakeBuildSubsystemSettingsExtension : BuildSubsystemSettingsExtensionBase
{
    public string SDKConfigFile;
}

[XmlType("com.dravidor.nrfconnect.cmake.extension")]
public class NRFConnectCMakeBuildSubsystemSettingsExtension : BuildSubsystemSettingsExtensionBase
{
    public VisualGDBProjectHelpers.PropertyDictionary ConfigurationOverride;
    public string ConfigurationFile;
}
