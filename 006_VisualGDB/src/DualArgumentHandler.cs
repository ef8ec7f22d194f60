/// <summary>
/// Stands for a method that takes two arguments of caller-chosen types and returns nothing.
/// </summary>
public delegate void DualArgumentHandler<_Arg1, _Arg2>(_Arg1 first, _Arg2 second);
