/// <summary>
/// An exception that the Linux action runner passes on to its caller as it is, without wrapping it.
/// </summary>
public interface IPassThroughLinuxActionException
{
}
