using System;

/// <summary>
/// How a thread's stack frames are asked for: only the outermost frame, and whether the inner
/// frame is included.
/// </summary>
[Flags]
public enum FrameQueryFlags
{
    None = 0,
    OuterFrameOnly = 1,
    InnerFrame = 2,
}
