/// <summary>
/// Lets a test run fix the test framework that the context reports.
/// </summary>
internal partial class ProjectContext4
{
	/// <summary>Makes Toolchain report the given test framework (null for none) instead of resolving the project's own.</summary>
	public void UseTestFramework(TestFrameworkInfo info)
	{
		Context = info;
		isInitialized = true;
	}
}
