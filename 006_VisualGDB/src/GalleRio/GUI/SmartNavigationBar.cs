using System.Windows.Media;

namespace GalleRio.GUI
{
	/// <summary>
	/// The navigation bar above the code editor. Other views take its way of making the brushes it
	/// paints its items with: a frozen solid brush of the item's color, optionally see-through.
	/// </summary>
	public partial class SmartNavigationBar
	{
		/// <summary>
		/// A frozen brush of the color; opacity (0 to 1) makes it see-through, null keeps the
		/// color's own alpha.
		/// </summary>
		public static SolidColorBrush MakeBrush(System.Drawing.Color color, double? opacity)
		{
			var brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
			if (opacity.HasValue)
				brush.Opacity = opacity.Value;
			brush.Freeze();
			return brush;
		}
	}
}
