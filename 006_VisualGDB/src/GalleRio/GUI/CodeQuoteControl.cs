/*
 * Handler signature for requests to open a file at a given line and column.
 */
using GalleRio.GUI;
using System.Windows;
using System.Windows.Annotations;

namespace GalleRio.GUI
{
	public delegate void GoToLineRequestedHandler(object sender, string file, int line, int col);
}
