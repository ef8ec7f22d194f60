/// <summary>
/// Generic delegate that takes two arguments of any types and returns the first type parameter.
/// </summary>
public delegate _ReturnTy BinaryFunc<_ReturnTy, _Arg1, _Arg2>(_Arg1 first, _Arg2 second);
