using System;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// Flags of a global symbol were set or cleared (e.g. it became a favorite); Requestor is the
	/// object that made the change, so it can ignore its own notification.
	/// </summary>
	public class SymbolFlagsChangedEventArgs : EventArgs
	{
		public readonly string SymbolID;
		public readonly GlobalSymbolFlags Flags;
		public readonly bool Added;
		public readonly object Requestor;

		public SymbolFlagsChangedEventArgs(string symbolID, GlobalSymbolFlags flags, bool added, object requestor)
		{
			SymbolID = symbolID;
			Flags = flags;
			Added = added;
			Requestor = requestor;
		}
	}
}
