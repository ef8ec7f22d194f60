using System;
using System.Windows.Forms;

/// <summary>
/// Carries the dialog result that ended the operation, so a catcher can tell a cancel from another
/// outcome.
/// </summary>
public class DialogException : Exception
{
    public readonly DialogResult Result;

    /// <summary>
    /// The message and inner exception come from the failure that made the dialog appear.
    /// </summary>
    public DialogException(DialogResult result, Exception inner)
        : base(inner?.Message ?? result.ToString(), inner)
    {
        Result = result;
    }
}
