namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// The actions an Android project runs around its build steps.
	/// </summary>
	public class AndroidCustomActions
	{
		public CustomActionList PreBuildAction;
		public CustomActionList PostBuildAction;
		public CustomActionList PostCleanAction;
		/// <summary>
		/// Runs after the native (NDK) part is built, before the app is packaged.
		/// </summary>
		public CustomActionList PostNDKAction;
	}
}
