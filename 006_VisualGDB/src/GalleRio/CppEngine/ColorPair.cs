using System.Windows.Media;

namespace GalleRio.CppEngine
{
	/// <summary>
	/// Text and background brushes of one fonts-and-colors item.
	/// </summary>
	public struct ColorPair
	{
		public Brush Foreground;
		public Brush Background;
	}
}
