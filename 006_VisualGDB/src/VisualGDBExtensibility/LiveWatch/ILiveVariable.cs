using System;

namespace VisualGDBExtensibility.LiveWatch
{
	/// <summary>
	/// A block of the running program's memory (Size bytes at Address) that the live memory manager
	/// keeps reading while the program runs; disposing it stops the reading.
	/// </summary>
	public interface ILiveVariable : IDisposable
	{
		ulong Address { get; }

		int Size { get; }

		string Label { get; }

		/// <summary>
		/// While set, the manager skips this variable in its polling rounds.
		/// </summary>
		bool SuspendUpdating { get; set; }

		LiveVariableValue GetValue(LiveVariableQueryMode queryMode);

		/// <summary>
		/// Writes the bytes into the program's memory at Address.
		/// </summary>
		void SetValue(byte[] value);
	}
}
