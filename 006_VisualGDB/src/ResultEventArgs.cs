using System;


/// <summary>
/// Result event arguments.
/// </summary>
public class ResultEventArgs : EventArgs
{
    /// <summary>
    /// Holds a single text entry; IsError marks it as error output.
    /// </summary>
    public string Text;
    public bool IsError;

    public ResultEventArgs()
    {
    }
}
