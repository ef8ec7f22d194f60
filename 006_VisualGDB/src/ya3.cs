using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// An embedded profile read from a CMake project: besides the profile settings it remembers the
/// statements it was read from, so that committing it can write the values back there.
/// f is the executable target (whose CMakeLists.txt holds the memory list), c the find_bsp
/// target, e the test framework target, a the MEMORY_LIST_FILE value and b the SOURCE_PROJECT of a BSP made from another
/// project.
/// </summary>
internal class ya3 : EmbeddedProfile
{
	public readonly CMakeTargetReference f;
	public readonly CMakeTargetReference c;
	public readonly CMakeTargetReference e;
	public string a;
	public string b;

	public ya3(CMakeTargetReference executable, CMakeTargetReference bsp, CMakeTargetReference test)
	{
		f = executable;
		c = bsp;
		e = test;
	}
}
