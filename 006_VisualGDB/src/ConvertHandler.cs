/// <summary>
/// A function a script value carries: called with the value it was taken from and the evaluated
/// arguments, it gives the call's result.
/// </summary>
public delegate Value ConvertHandler(Evaluator evaluator, Scope2 scope, Value target, Value[] args);
