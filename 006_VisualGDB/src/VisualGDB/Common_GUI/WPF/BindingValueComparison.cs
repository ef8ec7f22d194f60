namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// How BindingValueComparer tells whether a new value differs from the current one.
	/// </summary>
	public enum BindingValueComparison
	{
		/// <summary>Only the same object counts as unchanged.</summary>
		ByReference,
		/// <summary>Equal values count as unchanged: Equals, or the same XML form for settings objects.</summary>
		ByValue,
	}
}
