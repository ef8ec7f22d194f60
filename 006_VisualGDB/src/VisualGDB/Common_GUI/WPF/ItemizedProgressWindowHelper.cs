/*
 * Passes every argument unchanged to ItemizedProgressWindow.RunAction, including the stage names,
 * and returns whatever result it produces.
 */
namespace VisualGDB.Common_GUI.WPF
{
    public class ItemizedProgressWindowHelper
    {
        public static ResultType RunAction<ResultType>(IOperationCallback<ResultType> action, string title, string caption, ErrorHandler2 exceptionHandler, int noFormTimeout, params string[] stages)
        {
            return ItemizedProgressWindow.RunAction<ResultType>(action, title, caption, exceptionHandler, noFormTimeout, stages);
        }
    }
}
