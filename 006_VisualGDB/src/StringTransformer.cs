/// <summary>
/// Delegate taking an Evaluator, a Scope2, a name and an argument array, and returning a string.
/// </summary>
public delegate string StringTransformer(Evaluator evaluator, Scope2 scope, string name, string[] args);
