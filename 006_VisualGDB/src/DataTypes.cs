/*
 * Two plain records: a symbol's name, address and size, and a name paired with a Makefile
 * assignment kind.
 */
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
