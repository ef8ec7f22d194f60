using System;

/// <summary>
/// Which texts a thread's description is asked for: its name and the function it is in.
/// </summary>
[Flags]
public enum FramePropertyFlags
{
    None = 0,
    ThreadName = 1,
    FunctionName = 2,
}
