namespace LanlaLix.Logic
{
	/// <summary>
	/// A function of the analyzed image that an RTOS profile redirects to one of its analysis
	/// hooks. Required hooks are always set; others only when an enabled feature names HookID.
	/// </summary>
	public class ELFHook
	{
		public string HookID;
		public bool Required;
		/// <summary>
		/// The function in the image whose calls are redirected.
		/// </summary>
		public string FunctionName;
		/// <summary>
		/// The hook function that receives the redirected calls.
		/// </summary>
		public string HookFunctionName;

		public InstrumentationEngine.RedirectionRule ToRedirectionRule()
		{
			return new InstrumentationEngine.RedirectionRule { SourceFunction = FunctionName, TargetFunction = HookFunctionName };
		}
	}
}
