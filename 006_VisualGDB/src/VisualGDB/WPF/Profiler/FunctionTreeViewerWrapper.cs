/*
 * Makes the function tree fill its parent and start sorted by inclusive time.
 */
using LanlaLix.GUI;
using System.Windows.Forms;

namespace VisualGDB.WPF.Profiler
{
	public class FunctionTreeViewerWrapper : FunctionTreeViewer
	{
		public FunctionTreeViewerWrapper()
		{
			Dock = DockStyle.Fill;
			CurrentSortMode = FunctionTreeSortMode.InclusiveTime;
		}
	}
}
