/// <summary>
/// Raised by a source control provider when it wants a connection; the handler's return value
/// keeps the connection until it is disposed.
/// </summary>
public class SccConnectionRequest
{
}
