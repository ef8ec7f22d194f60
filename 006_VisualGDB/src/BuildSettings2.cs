/// <summary>
/// The extra compiler flags of a kernel module (the ccflags-y line of its Makefile).
/// </summary>
public class BuildSettings2
{
	/// <summary>The flags as the Makefile line holds them; null when the line is missing.</summary>
	public string m_Value;

	/// <summary>
	/// The flags a new module starts with: with <paramref name="debug"/> set, full debug
	/// information and the DEBUG macro, so the module can be stepped through; otherwise none.
	/// </summary>
	public static BuildSettings2 GetDefaultCCFlags(bool debug)
	{
		return new BuildSettings2 { m_Value = debug ? "-ggdb -DDEBUG" : "" };
	}

	public static BuildSettings2 CreateDefault(bool debug) => GetDefaultCCFlags(debug);

	public override string ToString() => m_Value;
}
