/// <summary>
/// A source line: the file as the debugger names it and the line number.
/// </summary>
public struct CodeLocation
{
    public readonly string File;
    public readonly int Line;

    public CodeLocation(string file, int line)
    {
        File = file;
        Line = line;
    }
}
