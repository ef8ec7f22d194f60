/// <summary>
/// Generic delegate that takes five arguments of any types and returns nothing.
/// </summary>
public delegate void FiveArgAction<_Arg1, _Arg2, _Arg3, _Arg4, _Arg5>(_Arg1 first, _Arg2 second, _Arg3 third, _Arg4 fourth, _Arg5 fifth);
