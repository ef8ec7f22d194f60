namespace BSPEngine
{
	/// <summary>
	/// A debug method as the package catalog lists it for a debug package that is not installed
	/// yet, so that it can be offered before the package is downloaded.
	/// </summary>
	public class DebugMethodSummary
	{
		public string ID;
		public string UserFriendlyName;
		/// <summary>
		/// The ID of the debug interface that the method is usually used with.
		/// </summary>
		public string InterfaceHint;
	}
}
