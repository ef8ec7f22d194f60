/// <summary>
/// Identifies a service of a debug session (for example a tracked watch); keys compare by
/// identity.
/// </summary>
public class ServiceKey
{
}
