/// <summary>
/// Base of the caches that report their loading progress and diagnostics to the user.
/// </summary>
public abstract class ReportingBase
{
}
