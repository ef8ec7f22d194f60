using MeldeTia.Tools;

/// <summary>
/// The size of a traced data item in bytes; shown formatted (e.g. "16 bytes"), and as an empty
/// string when unknown (zero).
/// </summary>
public struct DataSize
{
    public readonly int Value;

    public DataSize(int value)
    {
        this.Value = value;
    }

    public override string ToString()
    {
        if (Value > 0)
            return SizeFormatter.FormatSize(Value, false);
        else
            return "";
    }

    public static readonly DataSize Zero = new DataSize(0);
}
