/// <summary>
/// The virtual machine the manual VM setup wizard prepares for debugging: its configuration
/// file, and whether debugging is enabled in it.
/// </summary>
public class BuildOptions
{
	public string Name;
	public bool IsEnabled;
}
