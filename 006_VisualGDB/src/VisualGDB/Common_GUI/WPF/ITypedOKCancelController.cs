/*
 * Gives a window title and produces the typed result when Finalize is called.
 */
namespace VisualGDB.Common_GUI.WPF
{
	public interface ITypedOKCancelController<ResultType>
	{
		string WindowTitle { get; }
		ResultType Finalize();
	}
}
