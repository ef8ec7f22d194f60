/*
 * Sets the unit of a step: one instruction or one line.
 */
namespace VisualGDB.Backend.Embedded.Tracing
{
	public enum StepScope
	{
		Instruction,
		Line,
	}
}
