/// <summary>
/// One overload shown in a method tip: its name (Name), description (Description), return type (ReturnType) and
/// parameters (Parameters).
/// </summary>
public class MethodEntry
{
	/// <summary>
	/// One parameter: its name (Name), how it is shown (Display) and its description (Description).
	/// </summary>
	public class ParameterEntry
	{
		public string Name;
		public string Display;
		public string Description;
	}

	public string Description;
	public string Name;
	public string ReturnType;
	public ParameterEntry[] Parameters;
}
