/// <summary>
/// An output pane brought forward for the duration of an operation.
/// </summary>
public interface ScopeOptions
{
}
