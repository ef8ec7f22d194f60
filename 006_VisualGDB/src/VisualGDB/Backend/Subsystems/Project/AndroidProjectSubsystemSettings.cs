/*
 * XML-typed project settings holding a single path, which defaults to the $(ProjectDir) macro.
 */
using System.Xml.Serialization;

namespace VisualGDB.Backend.Subsystems.Project
{
	[XmlType("com.visualgdb.project.android")]
	public class AndroidProjectSubsystemSettings : ProjectSubsystemSettingsBase
	{
		public string AndroidProjectPath = "$(ProjectDir)";
	}
}
