/*
 * Disposable holder whose state is read as an object and set together with a build context.
 */
using System;

internal interface IStateHolder : IDisposable {
    object GetState();
    void SetState(IBuildContext context, object state);
}
