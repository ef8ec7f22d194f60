/*
 * Event data that passes an ICodeExplorerController to handlers through a public field.
 */
using VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer;
using System;

public class CodeExplorerEventArgs : EventArgs
{
    public ICodeExplorerController Controller;
}
