public abstract partial class Value
{
	/// <summary>
	/// Marks the values that print themselves as plain text (strings, numbers, source ranges), so
	/// a viewer can show what a function-valued field gives.
	/// </summary>
	public interface ScriptFunctionValue
	{
	}
}
