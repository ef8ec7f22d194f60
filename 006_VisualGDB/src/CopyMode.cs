/// <summary>
/// How IDebugStreamWriter.Copy moves data between the file and the buffer, as the 32-bit value the
/// native side reads. This side names no mode; callers pass the value the native API expects.
/// </summary>
public enum CopyMode : int
{
}
