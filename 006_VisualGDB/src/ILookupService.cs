/// <summary>
/// Resolves a scoped reference to a data type.
/// </summary>
public interface ILookupService
{
    DataType Lookup(ScopedRef reference);
}
