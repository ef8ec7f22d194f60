/// <summary>
/// Tests a project (or other item) while the solution's projects are searched.
/// </summary>
public delegate TResult ProjectFilter<TResult, TItem>(TItem item);
