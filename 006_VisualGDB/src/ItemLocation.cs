/// <summary>
/// Groups a line, column and length with a 64-bit offset into one mutable value type set through
/// its constructor.
/// </summary>
public struct ItemLocation {
    public int Line;
    public int Column;
    public int Length;
    public ulong Offset;
    public ItemLocation(int line, int column, int length, ulong offset) {
        this.Line = line;
        this.Column = column;
        this.Length = length;
        this.Offset = offset;
    }
}
