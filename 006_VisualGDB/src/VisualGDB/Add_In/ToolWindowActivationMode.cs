/*
 * The ways a tool window can be brought up, from implicit activation to forced activation.
 */
namespace VisualGDB.Add_In
{
	public enum ToolWindowActivationMode
	{
		Implicit,
		Explicit,
		Delayed,
		EnsureVisible,
		Default,
		ForceShow,
		ForceActivation,
		ActivateWithCustomInitializer,
		DoNotActivateIfAlreadyVisible,
	}
}
