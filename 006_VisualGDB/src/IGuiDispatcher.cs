/*
 * GUI-thread dispatch: QueueGUIAction takes an action with no result, while InvokeGUIAction
 * returns what its factory produces.
 */
using System;

public interface IGuiDispatcher
{
    void QueueGUIAction(Action action);

    _Result InvokeGUIAction<_Result>(ValueFactory<_Result> func);
}
