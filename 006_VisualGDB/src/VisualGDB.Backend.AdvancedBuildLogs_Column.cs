/*
 * Holds a parsed compiler message and its attached notes and turns both into text. MessageNote
 * gives a short prefixed label through ToString and a full space-separated line through
 * ToLogString. ParsedBuildMessage.AppendTo writes a bracketed header line, then one tab-indented
 * line for each location and each note.
 */
using System.Linq;
using System.Text;
using VisualGDB.Backend.AdvancedBuildLogs;

public struct MessageNote
{
    public NoteKind Kind;

    public string KindPrefix
    {
        get
        {
            // Kinds other than these three get no prefix, so ToString returns Symbol alone. For
            // example, RequiredFrom with Symbol "f" gives "required from f".
            switch (this.Kind)
            {
                case NoteKind.RequiredFrom:
                    return "required from ";

                case NoteKind.InOperator:
                    return "in ";

                case NoteKind.Definition:
                    return "first declared ";

                default:
                    return "";
            }
        }
    }

    public SourceLocation4 Location;
    public string Symbol;
    public string Detail;

    public string ToLogString()
    {
        string[] strArr = new string[] { Kind.ToString(), Location.ToString(), Detail, Symbol };
        // string.Format renders a null Detail or Symbol as empty text, which leaves extra spaces
        // in the line but does not throw.
        return string.Format("{0} {1} {2} {3}", strArr);
    }

    public override string ToString()
    {
        return KindPrefix + Symbol;
    }
}

public struct ParsedBuildMessage
{
    public ParsedBuildMessageType MessageType;
    public string Body;
    public string FileName;
    public string ErrorCode;
    public SourceLocation4 Location;
    public SourceLocation4[] Locations;
    public MessageNote[] Notes;

    public UpdateMode Severity
    {
        get
        {
            // Only Error and Warning get their own mode; every other message type falls through to
            // Auto.
            if (this.MessageType == ParsedBuildMessageType.Error)
                return UpdateMode.Manual;
            if (this.MessageType == ParsedBuildMessageType.Warning)
                return UpdateMode.Always;

            return UpdateMode.Auto;
        }
    }

    public void AppendTo(StringBuilder a)
    {
        a.AppendLine(string.Format("[{0} {1} {2} {3}] {4}", new object[]
    {
        this.MessageType,
        this.FileName,
        this.ErrorCode,
        this.Location.ToString(),
        this.Body
    }));
        // Null Locations or Notes arrays are treated as empty, so a message with neither writes
        // only the header line.
        foreach (var line in (this.Locations ?? new SourceLocation4[0]))
        {
            a.AppendLine("\t" + line.ToString());
        }
        foreach (var line in (this.Notes ?? new MessageNote[0]))
        {
            a.AppendLine("\t" + line.ToLogString());
        }
    }
}
