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
	}
}
