/*
 * Declares two delegates: one builds a TargetController from remote host settings, the other is a
 * generic four-argument function.
 */
using System;
using System.Threading;

internal delegate TargetController RemoteSettingsFactory(ZalmeZa.Commands.RemoteHostSettings settings);

public delegate TResult Func4Delegate<TResult, TArg1, TArg2, TArg3, TArg4>(TArg1 arg1, TArg2 arg2, TArg3 arg3, TArg4 arg4);

