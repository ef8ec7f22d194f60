/// <summary>
/// Has Description text and a Configure call taking an SSH channel and an argument.
/// </summary>
public interface IDescribable
{
	string Description { get; }
	void Configure(ISshChannel channel, string argument);
}
