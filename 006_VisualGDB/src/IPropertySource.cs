/// <summary>
/// A project item that has a property sheet; the item builds the sheet itself.
/// </summary>
public interface IPropertySource
{
}
