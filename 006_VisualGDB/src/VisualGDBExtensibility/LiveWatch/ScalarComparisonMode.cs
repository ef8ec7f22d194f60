namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// How a value breakpoint compares the variable with its argument.
	/// </summary>
	public enum ScalarComparisonMode
	{
		Equal,
		NotEqual,
		LessThan,
		LessOrEqual,
		GreaterThan,
		GreaterOrEqual,
	}
}
