/// <summary>
/// Version and target that a tool printed when asked for its version.
/// </summary>
public class VersionQueryResult
{
	public string Version;
	public string Target;
	/// <summary>
	/// GNU target name that a non-GNU toolchain stands for (e.g. "arm-none-eabi").
	/// </summary>
	public string GnuEquivalentTarget;
}
