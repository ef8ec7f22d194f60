/// <summary>
/// Generic void callback taking four arguments of independently chosen types.
/// </summary>
public delegate void QuadArgCallback<_Arg1, _Arg2, _Arg3, _Arg4>(
    _Arg1 first, _Arg2 second, _Arg3 third, _Arg4 fourth);
