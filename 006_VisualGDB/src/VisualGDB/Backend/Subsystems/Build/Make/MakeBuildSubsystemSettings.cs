/*
 * XML-serialized make settings: the makefile path, configuration, extra arguments and the command
 * template.
 */
using System.Windows.Forms;
using System.Xml.Serialization;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Build.Make
{
  [XmlType("com.visualgdb.build.make")]
  public class MakeBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
  {
    public string MakeFilePathRelativeToSourceDir = "Makefile";
    public string MakeConfigurationName;
    public string AdditionalMakeArguments;
    public CommandLineAction MakeCommandTemplate;

    /// <summary>
    /// MemberwiseClone is shallow, so the clone shares MakeCommandTemplate with the original.
    /// </summary>
    internal virtual MakeBuildSubsystemSettings Clone() { return (MakeBuildSubsystemSettings) MemberwiseClone(); }
  }
}
