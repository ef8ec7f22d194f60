using System;
using System.Linq;
using System.Reflection;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// What a test host reported about the test run it was started for: the project settings file (SettingsFile)
/// on the first line, then "Name=Value" lines with the IDE-level project information (ProjectInfo), and the
/// reader of the channel the host keeps talking on.
/// </summary>
public class TestRunDetails
{
	public readonly ByteReader Reader;
	public readonly string SettingsFile;
	public readonly string[] Arguments;
	public readonly IDELevelProjectInfoForDebugging ProjectInfo;

	public TestRunDetails(ByteReader reader, string settingsFile, string[] arguments)
	{
		Reader = reader;
		SettingsFile = settingsFile;
		Arguments = arguments ?? new string[0];
		ProjectInfo = ParseProjectInfo(Arguments);
	}

	/// <summary>
	/// Fills the string fields of the project information named by "Name=Value" lines; lines
	/// without '=' or naming no such field are ignored. Null when no line names a field.
	/// </summary>
	private static IDELevelProjectInfoForDebugging ParseProjectInfo(string[] lines)
	{
		IDELevelProjectInfoForDebugging info = null;
		foreach (string line in lines)
		{
			int eq = line.IndexOf('=');
			if (eq <= 0)
				continue;
			FieldInfo field = typeof(IDELevelProjectInfoForDebugging).GetField(line.Substring(0, eq).Trim(), BindingFlags.Public | BindingFlags.Instance);
			if (field == null || field.FieldType != typeof(string))
				continue;
			if (info == null)
				info = new IDELevelProjectInfoForDebugging();
			field.SetValue(info, line.Substring(eq + 1).Trim());
		}
		return info;
	}
}
