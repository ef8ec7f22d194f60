/*
 * Chooses how execution resumes: continue, or step into, over or out.
 */
namespace VisualGDB.Backend.Embedded.IntegrationTests
{
	public enum ResumeExecutionType
	{
		Continue,
		StepInto,
		StepOver,
		StepOut
	}
}
