namespace LanlaLix.Logic
{
	/// <summary>
	/// Stack bound checking settings of the dynamic analysis page: whether the stack is verified,
	/// how its bounds are found and whether the debugger steps out of the checking hook.
	/// </summary>
	public class StackVerifierSettings
	{
		public bool VerifyStackBounds;
		public StackVerifierMode Mode;
		/// <summary>
		/// Stack size used in the ExplicitSize and ExplicitBaseAndSize modes.
		/// </summary>
		public ulong ExplicitSizeLimit;
		/// <summary>
		/// Stack base used in the ExplicitBaseAndSize mode.
		/// </summary>
		public ulong ExplicitStackBase;
		public bool AutoStepOutOfHook;
	}
}
