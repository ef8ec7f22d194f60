using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.TraceFiles
{
	/// <summary>
	/// A field of a table index over trace events. Unchecked fields stay in the index but are not
	/// used; detaching a field asks the index holding it to drop it.
	/// </summary>
	public class TraceIndexField
	{
		bool _IsChecked = true;

		public TraceIndexField(string name, TraceFieldReference reference)
		{
			Name = name;
			Reference = reference;
		}

		public string Name { get; set; }
		public TraceFieldReference Reference { get; }

		public bool IsChecked
		{
			get => _IsChecked;
			set
			{
				if (_IsChecked == value)
					return;
				_IsChecked = value;
				Changed?.Invoke(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Raised when IsChecked changes.
		/// </summary>
		public event EventHandler Changed;

		/// <summary>
		/// Raised by Detach; the index holding the field removes it.
		/// </summary>
		public event EventHandler Detached;

		public void Detach()
		{
			Detached?.Invoke(this, EventArgs.Empty);
		}
	}
}
