using GalleRio;

namespace AlviVia
{
	/// <summary>
	/// A memory window that shows memory through the accessor of the current debug session.
	/// </summary>
	public interface IAdvancedMemoryView
	{
		bool HasAccessor { get; }
		void AttachMemoryAccessor(int number, IBackgroundMemoryAccessorEx accessor);

		/// <summary>
		/// Reads through the live engine (while the target runs) when the session supports it.
		/// </summary>
		bool UseLiveEngine { get; set; }

		/// <summary>
		/// Shows the memory at the address (and puts it first in the expression history).
		/// </summary>
		void GoToAddress(ulong address);
	}
}
