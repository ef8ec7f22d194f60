using BSPEngine;

/// <summary>
/// Holder of the records kept while a kernel build is synchronized and probed.
/// </summary>
public static class SyncProgress
{
	/// <summary>
	/// The built-in specs (include directories, macros) gcc reported for one set of compiler
	/// arguments; an empty set when probing failed.
	/// </summary>
	public class GccSpecsEntry
	{
		readonly RawGCCSpecs _Specs;

		public GccSpecsEntry(RawGCCSpecs specs)
		{
			_Specs = specs;
		}

		public RawGCCSpecs GetSpecs() => _Specs;
	}
}
