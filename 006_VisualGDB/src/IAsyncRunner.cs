/// <summary>
/// Invokes a typed operation callback with a description, a retry count and string arguments.
/// </summary>
public interface IAsyncRunner
{
	_ResultType InvokeWithRetry<_ResultType>(IOperationCallback<_ResultType> callback, string description, int retryCount, params string[] args);
}
