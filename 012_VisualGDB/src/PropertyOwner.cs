/// <summary>
/// The object that owns the settings an options page field belongs to.
/// </summary>
public class PropertyOwner
{
}
