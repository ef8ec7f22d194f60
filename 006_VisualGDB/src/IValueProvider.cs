/// <summary>
/// A provider of the values of live variables.
/// </summary>
public interface IValueProvider
{
}
