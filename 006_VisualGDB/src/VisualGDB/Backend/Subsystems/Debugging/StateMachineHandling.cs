/*
 * Chooses whether a state machine runs or stops; Run is the default zero value.
 */
namespace VisualGDB.Backend.Subsystems.Debugging
{
	public enum StateMachineHandling
	{
		Run,
		Stop,
	}
}
