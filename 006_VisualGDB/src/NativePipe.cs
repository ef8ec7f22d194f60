/// <summary>
/// Names used with local named pipes.
/// </summary>
public static class NativePipe
{
	/// <summary>The direction data flows in, seen from this end of the pipe.</summary>
	public enum AccessMode
	{
		Read,
		Write,
		Duplex,
	}

	public const string PipePrefix = @"\\.\pipe\";

	/// <summary>The pipe name without the "\\.\pipe\" prefix, as System.IO.Pipes wants it.</summary>
	public static string GetShortName(string pipe)
	{
		if (pipe != null && pipe.StartsWith(PipePrefix, System.StringComparison.OrdinalIgnoreCase))
			return pipe.Substring(PipePrefix.Length);
		return pipe;
	}
}
