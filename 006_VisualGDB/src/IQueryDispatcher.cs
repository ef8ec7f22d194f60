/// <summary>
/// The native index's queue of queries (a COM object): Submit queues the query whose native
/// target (a record set of a lookup, or the enumerator's wait source) it runs on and returns the
/// handle to wait on and run it with.
/// </summary>
public interface IQueryDispatcher
{
	IWaitHandleSource2 Submit(Priority priority, INativeObject target);
}
