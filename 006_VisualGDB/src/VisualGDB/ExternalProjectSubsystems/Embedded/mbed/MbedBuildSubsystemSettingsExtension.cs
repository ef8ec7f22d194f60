/*
 * Adds an MCU name to the mbed build settings as an XML-serialized extension. It is stored under
 * its own fixed XML type name, so a saved file loads back into this class separately from the main
 * mbed build settings.
 */
using VisualGDB.Backend.AdvancedProjectHelpers;
using static VisualGDB.Backend.AdvancedProjectHelpers.StructuredPropertyPages;
using VisualGDB.Backend;
using VisualGDB.Backend.Subsystems;
using System.Xml.Serialization;
using ZalmeZa.Commands;
using BSPEngine;
using VisualGDB.Backend.NewToolchainEngine;
using VisualGDB.Add_In;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.Utils;
using System.Windows;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.Wizards.Embedded.Mbed;
using VisualGDB.LinuxKernel.AdvancedProjectSubsystem;
using VisualGDB.VM;

namespace VisualGDB.ExternalProjectSubsystems.Embedded.mbed
{
    [XmlType("com.visualgdb.build.external.mbed.extension")]
    public class MbedBuildSubsystemSettingsExtension : BuildSubsystemSettingsExtensionBase
    {
        public string MCUName;
    }
}
