/*
 * A disposable, indexed set of WPF bitmaps. ImageCount gives the number of images, and GetImage
 * fetches one by index.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace GalleRio.IntelliSense
{
	public interface IImageListHolder: IDisposable
	{
		int ImageCount { get;}
		BitmapImage GetImage(int index);
	}
}
