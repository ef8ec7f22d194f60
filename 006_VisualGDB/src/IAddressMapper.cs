/// <summary>
/// The address side of a debug session, as the session's State property gives it.
/// </summary>
public interface IAddressMapper
{
}
