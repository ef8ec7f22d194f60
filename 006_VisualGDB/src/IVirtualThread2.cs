/// <summary>
/// An RTOS thread that also reports its scheduling priority (as the RTOS names it, e.g. "5" or
/// "High"), shown beside the thread's name.
/// </summary>
public interface IVirtualThread2 : IVirtualThread
{
	string Priority { get; }
}
