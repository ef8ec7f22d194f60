/// <summary>
/// Declares no members; everything comes from MathHelperBase.
/// </summary>
sealed class ExtendedMathHelper : MathHelperBase {
}
