/*
 * Declares the kinds of completion popup items and the contract that supplies their list.
 */
using System.Collections.Generic;

namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public enum CompletionPopupItemType
	{
		Function,
		Thread,
		CPU,
		RTOSObject
	}

	public interface ICompletionPopupContentProvider
	{
		List<CompletionPopupItem> GetItems();
	}
}
