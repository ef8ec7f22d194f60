/// <summary>
/// A USB vendor and product ID pair a board identifies itself with, as hex digits without a
/// "0x" prefix (for example "2341").
/// </summary>
public struct UsbIdentity
{
	public string VID;
	public string PID;

	public override string ToString() => VID + ":" + PID;
}
