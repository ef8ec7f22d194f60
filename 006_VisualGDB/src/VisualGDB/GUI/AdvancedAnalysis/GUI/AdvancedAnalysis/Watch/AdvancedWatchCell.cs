/*
 * A WPF content control for one watch-list cell, identified by a row and a column, that reports
 * itself to the owning list control through OnCellLoaded while loaded and reports null in place of
 * itself when it unloads. When the row or column changes, the old pair is reported with null
 * before the cache is updated, and then the new pair is reported with the cell. CellReference
 * wraps the cell so a template selector can reach its row and column.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	public class AdvancedWatchCell : ContentControl
	{
		public static readonly DependencyProperty WatchControlProperty = DependencyProperty.Register("WatchControl", typeof(AdvancedWatchListControl.Reference), typeof(AdvancedWatchCell), new PropertyMetadata(null));
		public static readonly DependencyProperty ColumnProperty = DependencyProperty.Register("Column", typeof(AdvancedWatchColumn), typeof(AdvancedWatchCell), new PropertyMetadata(null));
		public static readonly DependencyProperty RowProperty = DependencyProperty.Register("Row", typeof(AdvancedWatchNode), typeof(AdvancedWatchCell), new PropertyMetadata(null)); 

		/// <summary>
		/// The last row and column given to the list control; both must be non-null before either
		/// handler calls OnCellLoaded.
		/// </summary>
		AdvancedWatchNode _CachedRow;
		AdvancedWatchColumn _CachedColumn;

		public AdvancedWatchCell()
		{
			Reference = new CellReference(this);

			Loaded += AdvancedWatchCell_Loaded;
			Unloaded += AdvancedWatchCell_Unloaded;
		}

		void AdvancedWatchCell_Unloaded(object sender, RoutedEventArgs e)
		{
			// Reports the cached pair with a null cell, the counterpart of the Loaded handler's
			// call that passes this.
			if (_CachedRow != null && _CachedColumn != null)
				WatchControl?.Control?.OnCellLoaded(_CachedRow, _CachedColumn, null); 
		}

		void AdvancedWatchCell_Loaded(object sender, RoutedEventArgs e)
		{
			if (_CachedRow != null && _CachedColumn != null)
				WatchControl?.Control?.OnCellLoaded(_CachedRow, _CachedColumn, this);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			base.OnPropertyChanged(e);

			if (e.Property == RowProperty || e.Property == ColumnProperty)
			{			
				// Runs before the cache is overwritten, so the list control gets the null report
				// for the pair it was last given.
				if (IsLoaded)
					AdvancedWatchCell_Unloaded(null, null);

				if (e.Property == RowProperty)
					_CachedRow = e.NewValue as AdvancedWatchNode;
				else if (e.Property == ColumnProperty)
					_CachedColumn = e.NewValue as AdvancedWatchColumn; ;

				// Reports the new pair at once while loaded; when not loaded, the Loaded handler
				// does it later.
				if (IsLoaded)
					AdvancedWatchCell_Loaded(null, null);
			}
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);

			// A cell shorter than 5 pixels makes its parent presenter stretch vertically, so the
			// cell can fill the available height.
			if (sizeInfo.NewSize.Height < 5)
			{
				ContentPresenter pres = VisualParent as ContentPresenter;

				if (pres != null && pres.VerticalAlignment != VerticalAlignment.Stretch)
					pres.VerticalAlignment = VerticalAlignment.Stretch;
			}
		}

		public AdvancedWatchListControl.Reference WatchControl
		{
			get { return (AdvancedWatchListControl.Reference)GetValue(WatchControlProperty); }
			set { SetValue(WatchControlProperty, value); }
		}

		public AdvancedWatchColumn Column
		{
			get { return (AdvancedWatchColumn)GetValue(ColumnProperty); }
			set { SetValue(ColumnProperty, value); }
		}

		public AdvancedWatchNode Row
		{
			get { return (AdvancedWatchNode)GetValue(RowProperty); }
			set { SetValue(RowProperty, value);}
		}

		public CellReference Reference { get; }

		public class CellReference
		{
			public AdvancedWatchCell Cell { get; }

			public CellReference(AdvancedWatchCell cell)
			{
				Cell = cell;
			} 
		}

		/// <summary>
		/// Edges count as inside: with an ActualWidth of 100, X = 100 is contained but X = 100.5 is
		/// not.
		/// </summary>
		public bool ContainsPosition(MouseEventArgs e)
		{
			Point pos = e.GetPosition(this);

			if (pos.X < 0 || pos.X > ActualWidth)
				return false;

			if (pos.Y < 0 || pos.Y > ActualHeight)
				return false;

			return true;
		}
	}
}
