using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDBProjectHelpers;

/// <summary>
/// The statement source behind the read-only arduino_cflags statement of an Arduino project: it
/// makes the flags definition from the C/C++ flag lines that the selected board and platform put
/// into the loaded code model's build properties, and gives it to the statement builder as the
/// one statement of its set.
/// </summary>
internal class ArduinoCFlagsStatementFactory : StatementFactory<ProjectFlagsEntry, ProjectFlagsEntry.Settings>
{
    /// <summary>The build properties whose values make up the board's compiler flags, in command-line order.</summary>
    static readonly string[] FlagProperties = { "compiler.c.flags", "compiler.cpp.flags", "build.extra_flags" };

    const string StatementName = "arduino_cflags";

    readonly ArduinoProject2 _Project;

    public ArduinoCFlagsStatementFactory(ArduinoProject2 project)
    {
        _Project = project;
    }

    /// <summary>
    /// The flags definition of the project's board, read from the code model that is loaded now
    /// (a project whose code model is not loaded yet throws, as its CodeModel does).
    /// </summary>
    public FlagsDefinition GetDefinition(string name)
    {
        var props = PropertyDictionary.ReadPropertyDictionary(new PropertyDictionary { Entries = _Project.CodeModel.BuildProperties });
        var lines = new List<string>();
        foreach (var key in FlagProperties)
        {
            string value;
            if (props.TryGetValue(key, out value))
                lines.Add(value);
        }

        return new FlagsDefinition(name ?? StatementName, lines);
    }

    public IStatementContainer<ProjectFlagsEntry, ProjectFlagsEntry.Settings> CreateStatement(string name)
    {
        return new FlagsStatementSet(GetDefinition(name), _Project);
    }

    /// <summary>
    /// The one-statement set made of a flags definition; the statement is read-only, so nothing
    /// can be inserted.
    /// </summary>
    class FlagsStatementSet : IStatementContainer<ProjectFlagsEntry, ProjectFlagsEntry.Settings>
    {
        readonly FlagsDefinition _Definition;
        readonly ProjectFlagsEntry[] _Statements;

        public FlagsStatementSet(FlagsDefinition definition, ArduinoProject2 project)
        {
            _Definition = definition;
            _Statements = new[] { new ProjectFlagsEntry(definition.SessionName, definition, project) };
        }

        public IEnumerable<ProjectFlagsEntry> Statements => _Statements;

        public ProjectFlagsEntry GetStatement(int index) => _Statements[index];

        public ProjectFlagsEntry InsertStatement(ExecutionMode mode, ProjectFlagsEntry anchor, ProjectFlagsEntry.Settings args, out int index)
        {
            throw new NotSupportedException("The " + _Definition.SessionName + " statement comes from the board definition and cannot be edited");
        }

        public string SessionName => _Definition.SessionName;

        public void Open() => _Definition.Open();

        public IDisposable Begin() => _Definition.Begin();

        public void Dispose() => _Definition.Dispose();
    }
}
