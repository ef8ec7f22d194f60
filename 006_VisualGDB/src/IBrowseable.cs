/// <summary>
/// The browse object (property page) that a project tree item shows in the properties window.
/// </summary>
public interface IBrowseable
{
}
