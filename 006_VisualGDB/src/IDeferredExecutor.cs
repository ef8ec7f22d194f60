/*
 * Tries to run an action on behalf of an owner, reporting the outcome as a boolean.
 */
using System;

public interface IDeferredExecutor
{
    bool TryInvoke(object owner, Action action);
}
