/// <summary>
/// Generic delegate that computes a result from a build task.
/// </summary>
public delegate _ReturnType IOperationCallback<_ReturnType>(IBuildTask task);
