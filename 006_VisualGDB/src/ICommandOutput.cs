/*
 * Disposable output channel for commands. It writes plain and error text, logs messages, clears
 * the output and runs a CommandLineAction, returning a temporary handle for that run.
 */
using System;
using ZalmeZa.Commands;

public interface ICommandOutput : IDisposable
{
    IBuildOutputSink Context { get; }
    void Write(string text, bool isError = false, CommandLineAction action = null);
    void WriteError(Exception exception, string message, bool showDetails, BuildScopeBase scope = null);
    void Clear();
    void Log(string message);
    ITemporaryHandle Execute(CommandLineAction action, string title = null);
}
