using System.Xml.Serialization;
using VisualGDBProjectHelpers;
using VisualGDB.Add_In;
using static BSPEngine.XmlTools;

/// <summary>
/// Lets XmlSerializer write and read the derived settings types through this base-typed field.
/// </summary>
[XmlInclude(typeof(ProgramQuickDebugSettings))]
[XmlInclude(typeof(EmbeddedQuickDebugSettings))]
public class DebugSettingsBase
{
    /// <summary>
    /// Source dir mapping for the current preset.
    /// </summary>
    public VisualGDBProjectHelpers.SourceDirMapping SourceMapping;
}
