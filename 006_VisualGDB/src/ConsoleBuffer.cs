using System.Text;

/// <summary>
/// The text a console program has printed, trimmed from the front so it never grows past
/// <see cref="MaxLength"/> characters. Trimming keeps whole lines where it can: the cut moves
/// forward to the start of the next line if there is one in the kept part. Not thread-safe; the
/// owner locks around it.
/// </summary>
internal class ConsoleBuffer
{
	private readonly StringBuilder text = new StringBuilder();
	private int maxLength = 1024 * 1024;

	/// <summary>
	/// The most characters kept; 0 or less keeps everything. Lowering it trims the buffer at once.
	/// </summary>
	public int MaxLength
	{
		get => maxLength;
		set
		{
			maxLength = value;
			Trim();
		}
	}

	public int Length => text.Length;

	public void Append(string value)
	{
		text.Append(value);
		Trim();
	}

	/// <summary>Appends <paramref name="value"/> and "\r\n".</summary>
	public void AppendLine(string value)
	{
		text.Append(value).Append("\r\n");
		Trim();
	}

	public void Clear()
	{
		text.Clear();
	}

	public override string ToString() => text.ToString();

	private void Trim()
	{
		if (maxLength <= 0 || text.Length <= maxLength)
		{
			return;
		}
		int cut = text.Length - maxLength;
		for (int i = cut; i < text.Length; i++)
		{
			if (text[i] == '\n')
			{
				cut = i + 1;
				break;
			}
		}
		text.Remove(0, cut);
	}
}
