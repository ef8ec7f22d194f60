using System.Drawing;

namespace SmarTTY.Properties
{
	/// <summary>
	/// The terminal program's menu icons. The art is not in this tree, so each icon is a blank
	/// 16x16 placeholder, made once.
	/// </summary>
	internal static class Resources
	{
		static Bitmap _CopyHS, _PasteHS, _add16, _delete16;

		static Bitmap Placeholder(ref Bitmap image)
		{
			if (image == null)
				image = new Bitmap(16, 16);
			return image;
		}

		internal static Bitmap CopyHS => Placeholder(ref _CopyHS);
		internal static Bitmap PasteHS => Placeholder(ref _PasteHS);
		internal static Bitmap add16 => Placeholder(ref _add16);
		internal static Bitmap delete16 => Placeholder(ref _delete16);
	}
}
