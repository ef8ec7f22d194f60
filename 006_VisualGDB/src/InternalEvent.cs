/// <summary>
/// A step that the sync engine takes behind the scenes (a command it runs on the target, a script
/// it sends there), written to the diagnostics log.
/// </summary>
public class InternalEvent
{
    public readonly string Kind;
    public readonly string Text;

    public InternalEvent(string kind, string text)
    {
        Kind = kind;
        Text = text;
    }

    public override string ToString()
    {
        return Kind + ": " + Text;
    }
}
