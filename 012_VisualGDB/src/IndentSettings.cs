/// <summary>
/// The editor's indentation preferences for a language. UseTabs and TabWidth are the names the
/// clang-format synchronizer uses for InsertTabs and TabSize.
/// </summary>
public class IndentSettings
{
	public bool InsertTabs;
	public int TabSize = 4;
	public int IndentSize = 4;

	public bool UseTabs
	{
		get { return InsertTabs; }
		set { InsertTabs = value; }
	}

	public int TabWidth
	{
		get { return TabSize; }
		set { TabSize = value; }
	}
}
