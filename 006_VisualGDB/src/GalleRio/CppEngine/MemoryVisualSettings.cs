using System.Windows.Media;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Colors and font of the memory window; FontSize is in WPF units (1/96 inch).
	/// </summary>
	public struct MemoryVisualSettings
	{
		public ColorPair Address, Data, ChangedData, UnreadableData, Selection;
		public Typeface Font;
		public double FontSize;
	}
}
