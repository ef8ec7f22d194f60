using System;
using System.Windows.Forms;

public struct SymbolEntry2
{
    public string SymbolName;
    public ulong SymbolAddress;
    public int SymbolSize;
}

internal struct ValueEntry
{
    public string Name;
    public Makefile.AssignmentKind Location;
}

/// <summary>
/// Carries the dialog result that ended the operation, so a catcher can tell a cancel from another
/// outcome.
/// </summary>
public class DialogException : Exception
{
    public readonly DialogResult Result;
}
