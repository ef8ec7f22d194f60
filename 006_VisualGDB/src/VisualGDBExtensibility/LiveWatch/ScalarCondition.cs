namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A value breakpoint of a scalar node: stop when the variable compares with Value as the mode
	/// says. Kept with the node's saved preferences.
	/// </summary>
	public struct ScalarCondition
	{
		public bool Enabled;
		public ScalarComparisonMode ComparisonMode;
		public string Value;

		public override bool Equals(object obj)
		{
			return obj is ScalarCondition other && other.Enabled == Enabled && other.ComparisonMode == ComparisonMode && other.Value == Value;
		}

		public override int GetHashCode() => (Value?.GetHashCode() ?? 0) ^ ((int)ComparisonMode << 1) ^ (Enabled ? 1 : 0);
	}
}
