/// <summary>
/// One variable of a CMake project's cache (CMakeProject.CMakeCacheVariables): its name (a) and
/// its value (b).
/// </summary>
public class mu1
{
	public string a;
	public string b;

	public override string ToString() => a + "=" + b;
}
