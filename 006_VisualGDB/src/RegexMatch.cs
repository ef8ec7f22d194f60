/// <summary>
/// The outcome of matching a SerializableRegex: whether it matched and its groups, group 0 being
/// the whole match.
/// </summary>
public interface RegexMatch
{
	bool Success { get; }

	MatchGroup[] Groups { get; }
}
