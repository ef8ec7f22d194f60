namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A node with a single numeric value, which can be formatted, plotted, used in a value
	/// breakpoint or set from an enumeration.
	/// </summary>
	public interface IScalarLiveWatchNode : ILiveWatchNode
	{
		LiveVariableValue RawValue { get; }
		ILiveWatchFormatter[] SupportedFormatters { get; }
		ILiveWatchFormatter SelectedFormatter { get; set; }
		/// <summary>
		/// The named values of an enumeration type; null for other types.
		/// </summary>
		LiveWatchEnumValue[] EnumValues { get; }
		void SetEnumValue(LiveWatchEnumValue value);
	}
}
