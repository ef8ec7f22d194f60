/// <summary>
/// The stack frame level and thread ID selected in the debugger; -1 means none.
/// </summary>
public struct FrameAndThread
{
	public int Frame;
	public int Thread;

	public bool IsValid => Frame >= 0 && Thread >= 0;
}
