/*
 * Chooses a cell template from the cell wrapped by a CellReference: the name template for a
 * WatchNameColumn, else the regular template for a row that implements IAdvancedWatchWrapperNode,
 * else blank.
 */
using System.Windows;
using System.Windows.Controls;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	public class WatchCellTemplateSelector : DataTemplateSelector
	{
		public DataTemplate NameTemplate { get; set; }
		public DataTemplate BlankTemplate { get; set; }
		public DataTemplate RegularTemplate { get; set; }

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			AdvancedWatchCell.CellReference cell = item as AdvancedWatchCell.CellReference;

			if (cell != null)
			{
				if (cell.Cell.Column is WatchNameColumn)
					return NameTemplate;

				if (cell.Cell.Row is IAdvancedWatchWrapperNode)
					return RegularTemplate;

				return BlankTemplate;
			} 

			// Items that are not a CellReference fall back to the base selector.
			return base.SelectTemplate(item, container);
		}
	}
}
