namespace VisualGDBExpressions
{
	/// <summary>
	/// An evaluator that can also look through typedefs to the type they name.
	/// </summary>
	public interface IExpressionEvaluator2
	{
		string TryResolveTypedef(string typeName);
	}
}
