/// <summary>
/// Something loaded from a rules file (a property group, a statement set). Conditions record what
/// it was loaded from, so a cache reloads it once one of them is no longer current.
/// </summary>
public interface PropertyGroupBase
{
	Condition2[] Conditions { get; }
}
