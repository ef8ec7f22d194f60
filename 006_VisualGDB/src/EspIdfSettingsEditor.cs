/*
 * Edits a single makefile variable assignment inside a config editor. ParseStatement reparses the
 * statement's lines through Makefile, takes the first parsed line as the variable, and pins its
 * start and end to the given line number; it throws if that line is not a variable assignment.
 * GetLines renders the variable back as text split on newlines, with trailing carriage returns
 * removed. Setting Content writes the new value, with null text becoming empty, and marks the
 * statement dirty so the change is kept; Text shows the variable name.
 */
using System;
using System.Linq;

internal class EspIdfSettingsEditor : EditableStatement<Makefile.VariableLine, ConfigEditorContext>
{
    public string DisplayName
    {
        get
        {
            return rawStatement.Name;
        }
    }

    public virtual Command2 ExtraOptions
    {
        get
        {
            return null;
        }
    }

    protected override Makefile.VariableLine ParseStatement(string[] lines, int lineNumber)
    {
        Makefile makefile = new Makefile(File.FullPath, lines);
        Makefile.VariableLine line = makefile.Lines.FirstOrDefault() as Makefile.VariableLine ?? throw new Exception("Failed to reparse line #" + lineNumber.ToString());
        line.StartLine = line.Endline = lineNumber;
        return line;
    }

    public EspIdfSettingsEditor(ConfigEditorContext context, Makefile.VariableLine statement, TextRange range, ConfigEditorOptions options = null) : base(context, statement, range, options)
    {
    }

    public ConfigContent Content
    {
        get
        {
            return new ConfigContent(rawStatement.GetRawValue());
        }
        set
        {
            rawStatement.SetValue(value.Text ?? "");
            MarkDirty(true);
        }
    }

    public override string Text
    {
        get
        {
            return DisplayName;
        }
    }

    public Makefile.AssignmentKind Source
    {
        get
        {
            return rawStatement.Operator;
        }
    }

    protected override string[] GetLines()
    {
        return rawStatement.ToString().Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
    }
}
