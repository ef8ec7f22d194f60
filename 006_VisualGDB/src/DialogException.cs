using System;
using System.Windows.Forms;

/// <summary>
/// Carries the dialog result that ended the operation, so a catcher can tell a cancel from another
/// outcome.
/// </summary>
public class DialogException : Exception
{
    public readonly DialogResult Result;
}
