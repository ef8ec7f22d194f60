namespace VisualGDB.Backend.Embedded.MemoryExplorer
{
	/// <summary>
	/// The stack analyzer of the memory explorer. Here only its rule database's record of a call
	/// that the analysis cannot see in the code and that the user adds by hand.
	/// </summary>
	public partial class MemoryExplorerStackAnalyzerController
	{
		public partial class ExplicitRuleDatabase
		{
			/// <summary>
			/// A call added by hand to the calling function's callees; Target names the called symbol.
			/// </summary>
			public class ExplicitFunctionCall
			{
				public string Target;
			}
		}
	}
}
