using ZalmeZa.Commands;

/// <summary>
/// A scope of build output a parser recognised (one tool run, one lint pass, ...), fed each
/// following line. ParseLine returns Disabled while the line belongs to the scope and Enabled
/// once the scope has ended; it hands out the command line the scope runs when it finds one.
/// </summary>
internal interface BuildContext
{
	BuildRequest Request { get; }
	LoadMode ParseLine(string line, out CommandLineAction action);
}
