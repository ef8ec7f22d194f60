/*
 * Disposable runner that executes a controller into a connection plus action, sets arguments and
 * runs batches.
 */
using System;
using ZalmeZa.Commands;

public interface ICommandRunner : IDisposable
{
    IConnection Execute(ControllerBase controller, out CommandLineAction action);

    void SetArgument(string name, string value);

    void RunBatch(QueryFileSpec[] specs);
}
