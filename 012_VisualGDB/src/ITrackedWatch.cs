/// <summary>
/// A watch expression that stays bound to a debugger service while it is shown.
/// </summary>
public interface ITrackedWatch
{
}
