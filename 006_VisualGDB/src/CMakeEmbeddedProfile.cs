using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Project;

/// <summary>
/// An embedded profile read from a CMake project: besides the profile settings it remembers the
/// statements it was read from, so that committing it can write the values back there.
/// ExecutableReference is the executable target (whose CMakeLists.txt holds the memory list), BSPReference the find_bsp
/// target, TestReference the test framework target, MemoryListFile the MEMORY_LIST_FILE value and SourceProject the SOURCE_PROJECT of a BSP made from another
/// project.
/// </summary>
internal class CMakeEmbeddedProfile : EmbeddedProfile
{
	public readonly CMakeTargetReference ExecutableReference;
	public readonly CMakeTargetReference BSPReference;
	public readonly CMakeTargetReference TestReference;
	public string MemoryListFile;
	public string SourceProject;

	public CMakeEmbeddedProfile(CMakeTargetReference executable, CMakeTargetReference bsp, CMakeTargetReference test)
	{
		ExecutableReference = executable;
		BSPReference = bsp;
		TestReference = test;
	}
}
