/// <summary>
/// Delegate that takes one untyped state object and returns nothing.
/// </summary>
public delegate void EventCallback(object state);
