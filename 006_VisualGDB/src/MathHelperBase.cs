/// <summary>
/// Base of the math helper classes; the helpers take everything from it and declare nothing of
/// their own.
/// </summary>
class MathHelperBase
{
}
