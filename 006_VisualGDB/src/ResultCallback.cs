/// <summary>
/// Generic delegate that takes three typed arguments and returns a typed result.
/// </summary>
public delegate _ReturnTy ResultCallback<_ReturnTy, _Arg1, _Arg2, _Arg3>(_Arg1 first, _Arg2 second, _Arg3 third);
