using System.Windows;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Watch
{
	/// <summary>
	/// A row of an advanced (real-time) watch list: the watched expression as its name, an
	/// optional alternate label and a row height the user can change.
	/// </summary>
	public abstract class AdvancedWatchNode : GridNode
	{
		GridLength _RowHeight = GridLength.Auto;

		protected AdvancedWatchNode(string text)
			: base(text)
		{
		}

		/// <summary>
		/// The watched expression; setting it renames the row.
		/// </summary>
		public virtual string Name
		{
			get => Text;
			set
			{
				Text = value;
				RaisePropertyChanged(nameof(Name));
			}
		}

		/// <summary>
		/// Shown instead of the expression when set (e.g. a friendlier name of the watch).
		/// </summary>
		public virtual string AlternateLabelText => null;

		public virtual GridLength RowHeight
		{
			get => _RowHeight;
			set
			{
				_RowHeight = value;
				RaisePropertyChanged(nameof(RowHeight));
			}
		}

		public virtual bool IsNameEditable => true;

		/// <summary>
		/// Makes the row follow the changes of the watch it shows: a property change of the watch
		/// is raised on the row under the same name (so e.g. AlternateLabelText and RowHeight
		/// refresh), and a state change of a reparsable watch refreshes all of the row.
		/// </summary>
		public void BindToDynamicProperties(object watch)
		{
			if (watch is System.ComponentModel.INotifyPropertyChanged notifier)
				notifier.PropertyChanged += (s, e) => RaisePropertyChanged(e.PropertyName);
			if (watch is VisualGDB.Backend.AdvancedAnalysis.IAdvancedWatchItem2 reparsable)
				reparsable.StateChanged += (s, e) => RaisePropertyChanged(string.Empty);
		}

		/// <summary>
		/// True for the empty row where a new watch is typed.
		/// </summary>
		public virtual bool IsPlaceholder => false;
	}
}
