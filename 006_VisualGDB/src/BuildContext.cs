using ZalmeZa.Commands;

/// <summary>
/// A scope of build output opened by a line that a resolver recognized. ParseLine is given every
/// following line: Disabled keeps the scope open, Enabled ends it at that line.
/// </summary>
internal interface BuildContext
{
	BuildRequest Request { get; }

	LoadMode ParseLine(string line, out CommandLineAction action);
}
