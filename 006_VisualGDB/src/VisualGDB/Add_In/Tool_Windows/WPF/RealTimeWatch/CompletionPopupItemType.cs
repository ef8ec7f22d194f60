/*
 * Kinds of entry a CompletionPopupItem carries in Type.
 */
using System.Windows;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public enum CompletionPopupItemType
	{
		Variable,
		PartialExpression,
		QuickWatch,
		LiveWatch,
	}
}
