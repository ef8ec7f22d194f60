/// <summary>
/// Build settings of a kernel module edited on the property pages but not written to its
/// Makefile yet (the compiler flags that go into ccflags-y); null fields are left unchanged.
/// </summary>
public class PendingBuildChanges
{
	public BuildSettings2 CompilationFlags;
}
