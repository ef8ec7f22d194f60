/// <summary>
/// The native index's queue of queries (a COM object): Submit queues the query that waits on
/// target and returns the handle to wait on and run it with.
/// </summary>
public interface IQueryDispatcher
{
	IWaitHandleSource2 Submit(Priority priority, IWaitHandleSource target);
}
