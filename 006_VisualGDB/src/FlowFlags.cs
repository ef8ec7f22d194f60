using System;

/// <summary>
/// Kinds of flow keyword (break, continue, case, default); a loop or switch collects the kinds it
/// owns by combining them.
/// </summary>
[Flags]
public enum FlowFlags
{
    Break = 1,
    Continue = 2,
    Case = 4,
    Default2 = 8,
}
