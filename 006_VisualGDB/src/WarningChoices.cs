/// <summary>
/// The choices of a compiler-warning property ("warning" type in a property definition): the
/// warning is left at the compiler's default, turned on (-Wname) or turned off (-Wno-name). The
/// definition gives the warning's switch, with or without its "-W" or "-Wno-" prefix.
/// </summary>
internal class WarningChoices : IMethodLookup
{
	public static readonly WarningChoices Instance = new WarningChoices();

	WarningChoices()
	{
	}

	public ArgumentModel.ParsedName[] FindMethods(string name)
	{
		string warning = (name ?? "").Trim().TrimStart('-');
		if (warning.StartsWith("W"))
			warning = warning.Substring(1);
		if (warning.StartsWith("no-"))
			warning = warning.Substring(3);

		return new ArgumentModel.ParsedName[]
		{
			new ArgumentModel.ParsedName(string.Empty, "Default", null),
			new ArgumentModel.ParsedName("-W" + warning, "Yes", null),
			new ArgumentModel.ParsedName("-Wno-" + warning, "No", null),
		};
	}

	public string GetMethodName(ArgumentModel.ParsedName method) => method.Display;
}
