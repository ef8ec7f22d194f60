/*
 * Declares callback delegate types: ParameterizedCallback is a generic five-argument function
 * returning _ReturnTy, and ValueCallback takes one value and returns nothing.
 */
using System;

public delegate void SettingChangedHandler(ITerminalSession session, int? value);

public delegate _ReturnTy ParameterizedCallback<_ReturnTy, _Arg1, _Arg2, _Arg3, _Arg4, _Arg5>(_Arg1 arg1, _Arg2 arg2, _Arg3 arg3, _Arg4 arg4, _Arg5 arg5);

public delegate void StatusChangedHandler(ChartSource source, ChartMouseEventArgs e);

public delegate void ItemMoveHandler(ProcessFlags flags, int oldIndex, int newIndex);

public delegate void ValueCallback<_Arg1>(_Arg1 value);
