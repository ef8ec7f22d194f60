/// <summary>
/// A native (COM) object reached through one of the interfaces that derive from this one.
/// </summary>
public interface INativeObject
{
}
