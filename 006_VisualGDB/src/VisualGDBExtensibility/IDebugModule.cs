namespace VisualGDBExtensibility
{
	/// <summary>
	/// A module (executable or shared library) loaded in the debugged program.
	/// </summary>
	public interface IDebugModule
	{
		string ShortName { get; }
		string FullPath { get; }
		string Version { get; }
		ulong StartAddress { get; }
		ulong Size { get; }
		bool SymbolsLoaded { get; }
		string SymbolFilePath { get; }

		/// <summary>
		/// Free for the IDE side to keep its own object with the module.
		/// </summary>
		object Tag { get; set; }

		void ReloadSymbols();

		/// <summary>
		/// A description of the module from the debugger, or null.
		/// </summary>
		string TryQueryAdditionalInformation();
	}
}
