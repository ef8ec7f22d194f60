using System;

internal partial class ProjectFlagsEntry : StatementBase
{
    private readonly string _Name;
    public readonly FlagsDefinition Definition;
    /// <summary>The Arduino project whose build flags the entry shows.</summary>
    public readonly ArduinoProject2 Project;

    /// <summary>
    /// Definition doubles as the statement's source info.
    /// </summary>
    public ProjectFlagsEntry(string name, FlagsDefinition definition, ArduinoProject2 project)
    {
        _Name = name;
        Definition = definition;
        Project = project;
    }

    public string Name => _Name;

    public bool IsVisible => true;

    public virtual Command2 Details => null;

    IScopedSession StatementBase.Owner => Definition;

    /// <summary>The flags come from the board definition of the project itself, not from a BSP file.</summary>
    string StatementBase.OriginalBSP => null;

    /// <summary>
    /// These entries are read-only; any attempt to persist one throws.
    /// </summary>
    public void Save()
    {
        throw new NotSupportedException();
    }
}
