/// <summary>
/// A mutable run of arguments during pattern splitting: text is the keyword or null, start the
/// first index, count the length; the pattern constructor turns a zero separator into a space.
/// </summary>
class OptionSpan
{
	public OptionSpan(string text, int start)
	{
		this.text = text;
		this.start = start;
		count = 0;
	}

	public OptionSpan(OptionSpec pattern, int start): this(pattern.name, start)
	{
		mode = pattern.mode;
		separator = pattern.separator;
		if (separator == '\0')
			separator = ' ';
	}

	public string text;
	public int start;
	public int count;
	public SplitMode mode;
	public char separator;
}
