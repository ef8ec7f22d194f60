/// <summary>
/// Exception with a fixed message; when found beneath TargetInvocationException wrappers,
/// RemoteObjectHolder drops its instance and retries the call once.
/// </summary>
public class RemoteObjectUnusableException: System.Exception
{
    public RemoteObjectUnusableException(): base("Remote object is unusable") {}
}
