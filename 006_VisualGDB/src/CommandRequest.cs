/// <summary>
/// Asks the build cache to (re)open a unit; the named section addresses are where the unit's
/// sections are loaded, and they are handed to the symbol cache and the reader as relocations.
/// </summary>
public class CommandRequest
{
	public NamedAddress[] SectionAddresses;
}
