/// <summary>
/// A pinned live variable whose value is a member of an enumeration.
/// </summary>
public interface IPinnedEnumVariable
{
}
