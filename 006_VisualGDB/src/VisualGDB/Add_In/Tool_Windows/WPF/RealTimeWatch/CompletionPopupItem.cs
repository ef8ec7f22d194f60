/*
 * One completion entry; the popup matches its filter against both DisplayName and Expression,
 * treating null as empty.
 */
using System;
using System.Windows;


namespace VisualGDB.Add_In.Tool_Windows.WPF.RealTimeWatch
{
	public class CompletionPopupItem
	{
		public CompletionPopupItemType Type { get; set; }

		public string DisplayName { get; set; }

		public string Expression { get; set; }
	}
}
