/// <summary>
/// Gives the current tracing session and creates new ones; TryOpen returns a cache and a controller
/// through out parameters.
/// </summary>
public interface ISessionFactory {
    ITracingSession Session {
        get;
    }
    ITracingSession CreateSession();
    ExpressionResult TryOpen(out BuildCache cache, out TargetController controller);
}
