namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend
{
	/// <summary>
	/// A view of traced values that offers more than text (as a number, as a memory block...).
	/// </summary>
	public interface IAdvancedTracedDataValueView : ITracedDataValueView
	{
	}
}
