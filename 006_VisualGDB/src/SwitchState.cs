/*
 * Two-state switch, Off zero and On one, visible to COM.
 */
using System.Runtime.InteropServices;

[ComVisible(true)]
public enum SwitchState
{
    Off = 0,
    On = 1,
}
