namespace VisualGDB.Backend.Embedded.Tracing
{
	/// <summary>
	/// Steps through the recorded execution of a traced program.
	/// </summary>
	public class ExecutionStepper
	{
	}
}
