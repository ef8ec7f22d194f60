/// <summary>
/// Declares no members; everything comes from vf1.
/// </summary>
sealed class ExtendedMathHelper : vf1 {
}
