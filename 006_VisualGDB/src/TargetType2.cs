/// <summary>
/// The CPU family of an embedded target, as far as features like dynamic analysis care (those
/// work on ARM targets only).
/// </summary>
public enum TargetType2
{
	Other,
	ARM,
}
