namespace GalleRio.GUI
{
	/// <summary>
	/// Marks the reason raised when a debug session starts.
	/// </summary>
	public class DebugSessionStartingAttribute : ActivationReasonInfoAttribute
	{
		public DebugSessionStartingAttribute(ActivationReasonFlags flags)
			: base("Debug Session Starting", flags)
		{
		}
	}
}
