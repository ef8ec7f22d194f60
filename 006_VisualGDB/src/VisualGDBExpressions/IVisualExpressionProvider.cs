namespace VisualGDBExpressions
{
	/// <summary>
	/// A plugin that supplies visual expressions to the debug views; the host only collects them.
	/// </summary>
	public interface IVisualExpressionProvider
	{
	}
}
