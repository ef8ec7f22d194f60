/// <summary>
/// What a literal of a resolver context shows: bound text, an icon, or a key.
/// </summary>
public enum LiteralKind
{
	Text,
	Icon,
	Key,
}
