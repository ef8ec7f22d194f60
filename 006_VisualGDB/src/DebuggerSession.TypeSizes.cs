/*
 * Asks GDB for C type sizes through sizeof expressions and caches a table of primitive sizes.
 * GetTypeSize sends one MI evaluate command and returns the integer value or -1. PrimitiveTypes
 * calls it once per type while the target is stopped, and sets GDB's wide charset to UTF-16 when
 * wchar_t is two bytes. Two wrappers pass an expression to CreateVariable with a thread context
 * built from either a numeric id or a thread reference.
 */
using System;

public partial class DebuggerSession : GdbSessionBase
{
    public int GetTypeSize(string typeName, bool throwOnError = false)
    {
        MiResponse response = ExecuteCommandWithToken("-data-evaluate-expression \"sizeof({0})\"", new object[] { typeName });
        // A null response throws only when throwOnError is set; otherwise execution carries on to
        // parsing.
        if (response == null & throwOnError)
            throw new GdbNotReadyException();

        MiResultParser.MiRecord record = ParseCommandResult(response, true, false);
        string payload = record == null ? null : record.Payload;
        if (payload == "done")
        {
            MiResultParser.MiTuple results = record == null ? null : record.Results;
            // On a done record the value field is read, with -1 as the default when it is absent.
            if (results != null)
                return record.Results.GetIntOrDefault("value", -1);
        }

        // In non-throwing mode every failure becomes -1, so callers must test for that sentinel.
        if (!throwOnError)
            return -1;
        if (record == null)
            throw new Exception("Failed to parse GDB output");
        if (record.Payload != "done")
            throw new Exception("GDB error: " + record.Payload);
        throw new Exception("Failed to parse GDB output");
    }

    public RegisterState PrimitiveTypes
    {
        get
        {
            if (cachedType != null)
                return cachedType;
            // While the target runs, an empty table is returned and nothing is cached, so a later
            // call made while stopped tries again.
            if (base.IsTargetRunning)
                return new RegisterState();

            RegisterState types = new RegisterState();
            int pointerSize;
            types.PointerSize = pointerSize = GetTypeSize("void *", false);
            // If the pointer or int size fails, nothing is cached; any later sizes that fail are
            // stored as -1 in the cached table.
            if (pointerSize == -1)
                return new RegisterState();

            types.Offset = GetTypeSize("int", false);
            if (types.Offset < 0)
                return new RegisterState();

            types.Flags = GetTypeSize("short", false);
            types.Generation = GetTypeSize("long", false);
            types.Attribute = GetTypeSize("long long", false);
            types.Hash = GetTypeSize("char", false);
            types.Bits = GetTypeSize("wchar_t", false);
            types.Extent = GetTypeSize("float", false);
            types.Depth = GetTypeSize("double", false);
            types.Count = GetTypeSize("long double", false);

            // For example, Windows-style 2-byte wchar_t makes GDB decode wide strings as UTF-16.
            if (types.Bits == 2)
                ExecuteCommandWithToken("-gdb-set target-wide-charset UTF-16", new object[0]);

            cachedType = types;
            return cachedType;
        }
    }

    public VariableObject RunCommandWithCode(string expression, int threadId, int frameIndex, out string errorText, string name = null)
    {
        return CreateVariable(expression, GdbSession.ThreadContext.FromExplicitId(threadId), frameIndex, out errorText, name);
    }

    public VariableObject RunCommandWithSpec(string expression, ThreadId thread, int frameIndex, out string errorText, string name = null)
    {
        return CreateVariable(expression, GdbSession.ThreadContext.FromThreadRef(thread), frameIndex, out errorText, name);
    }
}
