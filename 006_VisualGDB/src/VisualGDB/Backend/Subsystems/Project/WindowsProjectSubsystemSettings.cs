/*
 * XML-serialized Windows project settings. The main source directory defaults to "$(ProjectDir)",
 * and WindowsProjectSubsystem reports it as ProjectName.
 */
using MeldeTia.WPF;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF.Property_pages.Project;
using VisualGDB.Backend;
using VisualGDBExtensibility;

namespace VisualGDB.Backend.Subsystems.Project
{
    [System.Xml.Serialization.XmlType("com.visualgdb.project.windows")]
    public class WindowsProjectSubsystemSettings : ProjectSubsystemSettingsBase
    {
        public string MainSourceDirectory = "$(ProjectDir)";
    }
}
