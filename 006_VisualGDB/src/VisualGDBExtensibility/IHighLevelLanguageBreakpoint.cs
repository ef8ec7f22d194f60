namespace VisualGDBExtensibility
{
	/// <summary>
	/// A breakpoint that a high-level language engine set in its own code rather than through gdb.
	/// One without background access is only changed while the target is stopped.
	/// </summary>
	public interface IHighLevelLanguageBreakpoint
	{
		bool Enabled { get; set; }
		bool SupportsBackgroundAccess { get; }
		bool IsBound { get; }
		RawSourceLocation Location { get; }
		void Delete();
	}
}
