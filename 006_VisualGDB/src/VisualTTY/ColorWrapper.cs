using System.Drawing;
using System.Xml.Serialization;

namespace VisualTTY
{
	/// <summary>
	/// A color kept in settings files as one ARGB number. The default value has an alpha of 0 and
	/// stands for "no color chosen".
	/// </summary>
	public struct ColorWrapper
	{
		public int ARGB;

		public ColorWrapper(Color color)
		{
			ARGB = color.ToArgb();
		}

		[XmlIgnore]
		public byte Alpha => (byte)((uint)ARGB >> 24);

		public static implicit operator Color(ColorWrapper color) => Color.FromArgb(color.ARGB);

		public static implicit operator ColorWrapper(Color color) => new ColorWrapper(color);

		/// <summary>The color for WPF, so that settings windows can show it.</summary>
		[XmlIgnore]
		public System.Windows.Media.SolidColorBrush Brush => new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(Alpha, (byte)(ARGB >> 16), (byte)(ARGB >> 8), (byte)ARGB));

		public override string ToString() => Alpha == 0 ? "(none)" : ((Color)this).ToString();
	}
}
