/// <summary>
/// The code addresses a source line compiled to, from Start to End; the default value (both
/// zero) means the line has no code.
/// </summary>
public struct SourceLocation3
{
    public readonly ulong Start;
    public readonly ulong End;

    public SourceLocation3(ulong start, ulong end)
    {
        Start = start;
        End = end;
    }

    public ulong Length
    {
        get { return End - Start; }
    }
}
