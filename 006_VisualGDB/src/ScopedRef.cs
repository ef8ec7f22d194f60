/// <summary>
/// Wraps a 32-bit reference whose top bit marks it as global; raw zero is Invalid. FromInt makes
/// global references from positive numbers only. FromWide keeps the low 32 bits and rejects any
/// value with the top bit set, so it yields local references. ToIndex returns the low 31 bits for
/// global references and -1 otherwise.
/// </summary>
public struct ScopedRef
{
    public static readonly ScopedRef Invalid = FromRaw(0);
    private const uint GlobalFlag = 0x80000000u;
    public uint Raw;

    public bool IsValid => Raw != Invalid.Raw;

    internal static ScopedRef FromRaw(uint data)
    {
        return new ScopedRef
        {
            Raw = data
        };
    }

    public bool IsGlobal => (Raw & GlobalFlag) != 0;

    public bool IsLocal => IsValid && !IsGlobal;

    internal static ScopedRef FromWide(ulong data)
    {
        uint trimmed = (uint) data;
        if ((trimmed & GlobalFlag) != 0)
            return Invalid;

        return new ScopedRef
        {
            Raw = trimmed
        };
    }

    internal static ScopedRef FromInt(int number)
    {
        if (number <= 0)
            return Invalid;
        return new ScopedRef
        {
            Raw = (uint)(int.MinValue | number)
        };
    }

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
        return (Raw & 0x7FFFFFFF) + " " + (IsGlobal ? "(global)" : "(local)");
    }
}
