/*
 * Groups text colors with a System.Drawing Font. Font is a reference type, so copies of this
 * struct share one Font instance.
 */
using System.Drawing;
using System.Xml.Serialization;
using System.Security.Policy;

namespace GalleRio.CppEngine
{
	public struct OutputWindowVisualSettings
	{
		public ColorPair TextColors;
		public Font Font;
	}
}
