/// <summary>
/// One overload shown in a method tip: its name (b), description (a), return type (c) and
/// parameters (e).
/// </summary>
public class MethodEntry
{
	/// <summary>
	/// One parameter: its name (a), how it is shown (b) and its description (c).
	/// </summary>
	public class ParameterEntry
	{
		public string a;
		public string b;
		public string c;
	}

	public string a;
	public string b;
	public string c;
	public ParameterEntry[] e;
}
