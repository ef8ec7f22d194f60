/*
 * Exception for missing debugger support; a null message gets a default C++ workload hint.
 */
using System;

public class DebuggerSupportMissingException : Exception
{
    public DebuggerSupportMissingException(string message = null)
        : base(message ?? "Visual Studio is missing the debugger support. Please install the C++ workload via Visual Studio installer.")
    {
    }
}
