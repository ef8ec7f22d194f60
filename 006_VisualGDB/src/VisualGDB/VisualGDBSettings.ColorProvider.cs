using System.Collections.Generic;
using System.Drawing;

namespace VisualGDB
{
	public partial class VisualGDBSettings
	{
		/// <summary>
		/// Hands out the configured graph colours in turn, starting over after the last one.
		/// Reset starts the sequence again from the first colour.
		/// </summary>
		public class ColorProvider
		{
			public List<Color> Colors = new List<Color>();

			int m_Next;

			public void Reset()
			{
				m_Next = 0;
			}

			/// <summary>
			/// With no colours configured, red is used, as ParseColorList does for an empty list.
			/// </summary>
			public Color Next()
			{
				if (Colors == null || Colors.Count == 0)
					return Color.Red;
				return Colors[m_Next++ % Colors.Count];
			}
		}
	}
}
