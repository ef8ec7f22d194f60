/// <summary>
/// A command or service resolved for a service key.
/// </summary>
public interface ServiceItem
{
}
