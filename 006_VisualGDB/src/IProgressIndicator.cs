/// <summary>
/// The progress indicator that the session host offers (IGdbSessionHost.Progress).
/// </summary>
public interface IProgressIndicator
{
}
