/*
 * Wraps a 32-bit index whose top bit marks a global index, with the low 31 bits holding the
 * number. The raw value 0x7FFFFFFF is reserved as Invalid. ResolveFrom turns local indices into
 * global ones through a lookup array.
 */
using MeldeTia.Tools;

public struct ScopedIndex
{
    public static readonly ScopedIndex Invalid = FromRaw(0x7FFFFFFF);
    private const uint GlobalFlag = 0x80000000u;
    public uint Raw;

    public static ScopedIndex FromRaw(uint data)
    {
        return new ScopedIndex
        {
            Raw = data
        };
    }

    public static ScopedIndex FromInt(int number)
    {
        return new ScopedIndex
        {
            Raw = (uint)(number | int.MinValue)
        };
    }

    public static ScopedIndex FromSource(DebugEntry.AttributeList.AttributeValues.AttributeValue value)
    {
        uint trimmed = (uint)value.GetValue();
        // Source values with the top bit already set are rejected as Invalid.
        if ((trimmed & GlobalFlag) != 0)
            return Invalid;

        return new ScopedIndex
        {
            Raw = trimmed
        };
    }

    public bool IsValid => Raw != Invalid.Raw;
    public bool IsGlobal => (Raw & GlobalFlag) != 0 && IsValid;
    /// <summary>
    /// Invalid also counts as local, because its top bit is clear.
    /// </summary>
    public bool IsLocal => (Raw & GlobalFlag) == 0;

    public int ToIndex()
    {
        if (IsGlobal)
            return (int)Raw & int.MaxValue;
        return -1;
    }

    public override string ToString()
    {
        if (!IsValid)
            return "(invalid)";
        if (!IsGlobal)
            return $"{Raw} (local)";
        return $"{Raw & 0x7FFFFFFF} (global)";
    }

    internal void ResolveFrom(int[] map)
    {
        if (IsGlobal)
            return;        
        int inputId = (int)Raw & int.MaxValue;
        // For example, with map[5] = 12, local 5 becomes raw 0x8000000C. An id with no map entry
        // becomes Invalid.
        if (map.TryGet(inputId, out var value))
            Raw = (uint)(int.MinValue | value);
        else
            Raw = Invalid.Raw;
    }
}
