namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// One value of an enumeration-typed node: its name and raw value.
	/// </summary>
	public struct LiveWatchEnumValue
	{
		public readonly string Name;
		public readonly LiveVariableValue Value;

		public LiveWatchEnumValue(string name, LiveVariableValue value)
		{
			Name = name;
			Value = value;
		}

		public override string ToString() => Name;
	}
}
