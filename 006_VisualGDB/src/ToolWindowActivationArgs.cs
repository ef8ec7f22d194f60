/*
 * Event data that names a window, held as a Mode value, and a ToolWindowActivationMode.
 */
using System;
using VisualGDB.Add_In;

public class ToolWindowActivationArgs : EventArgs
{
    public readonly Mode Window;
    public readonly ToolWindowActivationMode Mode;

    public ToolWindowActivationArgs(Mode window, ToolWindowActivationMode mode)
    {
        Window = window;
        Mode = mode;
    }
}
