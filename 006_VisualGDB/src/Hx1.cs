/*
 * Declares the records exchanged with native code: a diagnostic with position, severity and code,
 * a suggestion record decoded from raw bytes, and a node state record. BStr and one-byte boolean
 * marshaling fix their interop layout, and IsValid derives validity from state and the enabled
 * flag.
 */
using System;
using System.Runtime.InteropServices;

//
// Diagnostic
//
[Serializable, StructLayout(LayoutKind.Sequential)]
public struct Diagnostic
{
    [MarshalAs(UnmanagedType.BStr)]
    public String FilePath;
    [MarshalAs(UnmanagedType.BStr)]
    public String Message;
    [MarshalAs(UnmanagedType.BStr)]
    public String Source;
    public Int32 Line;
    public Int32 Column;
    public ProjectState Severity;
    public Int32 Code;
    public UInt64 Token;
    public Int32 Flags;

    public override string ToString()
    {
        return String.Format("{0}:({1},{2}): {3} {4}: {5}", FilePath, Line, Column, Severity, Code, Message);
    }
}

public struct SuggestionRecord
{
    public Int32 Line;
    public Int32 Column;
    public StatusCode Kind;
    public ScanMode Category;
    public Priority Level;
    public CvModifiers Action;
    public Int32 Length;

    public void ReadFrom(Byte[] pData, Int32 Offset, Int32 Size)
    {
        // Each field is a 4-byte integer in machine byte order at offsets 0 to 24, so one record
        // spans 28 bytes from Offset.
        Line = BitConverter.ToInt32(pData, Offset + 0);
        Column = BitConverter.ToInt32(pData, Offset + 4);
        Kind = (StatusCode)BitConverter.ToInt32(pData, Offset + 8);
        Category = (ScanMode)BitConverter.ToInt32(pData, Offset + 12);
        Level = (Priority)BitConverter.ToInt32(pData, Offset + 16);
        Action = (CvModifiers)BitConverter.ToInt32(pData, Offset + 20);
        Length = BitConverter.ToInt32(pData, Offset + 24);

        // Size is checked after the reads, so the fields are already assigned when a wrong Size
        // throws.
        if(28 != Size)
            throw new Exception("Unexpected raw size of SuggestionRecord structure");
    }
}

//
// Node
//
[Serializable, StructLayout(LayoutKind.Sequential)]
public struct ValidationResult
{
    public ItemKind2 State;

    [MarshalAs(UnmanagedType.I1)]
    public Boolean IsEnabled;

    [MarshalAs(UnmanagedType.I1)]
    public Boolean IsHidden;

    [MarshalAs(UnmanagedType.BStr)]
    public String Title;

    [MarshalAs(UnmanagedType.BStr)]
    public String Description;

    public Boolean IsValid
    {
        get
        {
            // Function groups and namespaces are never valid, a function is valid only when
            // IsEnabled is false, and every other state is valid.
            switch (State)
            {
                case ItemKind2.FuncGroup:
                case ItemKind2.Namespace:
                    return false;
                case ItemKind2.Function:
                    return !IsEnabled;
                default:
                    return true;
            }
        }
    }
}
