/*
 * Pairs a WPF control with a typed controller that produces the dialog's result.
 */
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF
{
	public interface IOKCancelControl<ResultType>
	{
		Control WPFControl { get; }
		ITypedOKCancelController<ResultType> GetController();
	}
}
