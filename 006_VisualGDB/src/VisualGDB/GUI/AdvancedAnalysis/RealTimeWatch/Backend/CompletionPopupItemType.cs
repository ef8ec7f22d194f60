/*
 * Four kinds of completion popup item, from functions to RTOS objects.
 */
namespace VisualGDB.GUI.AdvancedAnalysis.RealTimeWatch.Backend
{
	public enum CompletionPopupItemType
	{
		Function, Thread, CPU, RTOSObject
	}
}
