/*
 * Builds C and C++ flag strings from a ToolFlags, each prefixed with the common flags and a space,
 * and keeps the extra flags as given.
 */
using BSPEngine;

internal struct CompilerFlags2
{
    public string CFlags;
    public string CxxFlags;
    public string[] ExtraFlags;

    internal static CompilerFlags2 Create(ToolFlags flags, params string[] extraFlags)
    {
        // Null flags give a default struct, so CFlags, CxxFlags and ExtraFlags are all null.
        if (flags == null)
            return default(CompilerFlags2);

        return new CompilerFlags2
        {
            CFlags = flags.COMMONFLAGS + " " + flags.CFLAGS,
            CxxFlags = flags.COMMONFLAGS + " " + flags.CXXFLAGS,
            ExtraFlags = extraFlags
        };
    }
}
