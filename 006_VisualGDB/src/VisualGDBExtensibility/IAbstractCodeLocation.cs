namespace VisualGDBExtensibility
{
	/// <summary>
	/// A place in the program's code that the IDE can show and compare.
	/// </summary>
	public interface IAbstractCodeLocation
	{
		RawSourceLocation Location { get; }
		DebugLanguageInfo Language { get; }

		/// <summary>
		/// A name to show instead of "file:line"; null when there is none.
		/// </summary>
		string OptionalName { get; }

		bool IsSameFunction(IAbstractCodeLocation other);
	}
}
