/// <summary>
/// One variable of a CMake project's cache (CMakeProject.CMakeCacheVariables): its name and
/// its value.
/// </summary>
public class CMakeCacheVariable
{
	public string Name;
	public string Value;

	public override string ToString() => Name + "=" + Value;
}
