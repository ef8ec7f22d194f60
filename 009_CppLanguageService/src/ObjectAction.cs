/// <summary>
/// An operation run on an object without a result, e.g. a call made on the engine's remote object
/// through RemoteObjectHolder.Execute.
/// </summary>
public delegate void ObjectAction<T>(T obj);
