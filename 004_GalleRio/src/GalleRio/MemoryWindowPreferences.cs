/*
 * Stores memory window preferences and live-memory options. The live settings notify bindings on
 * every change, while the preferences object itself raises no events.
 */
using System.ComponentModel;

namespace GalleRio
{
	public class MemoryWindowPreferences
	{
		public string[] ExpressionHistory;
		public bool TakeAddressMode;
		/// <summary>
		/// Null until assigned, because no default instance is created.
		/// </summary>
		public LiveMemoryWindowSettings LiveMemorySettings;
		public bool DisplaySymbols;
		public bool SymbolicMode = true;
		/// <summary>
		/// The default view shows one-byte cells in hexadecimal with ANSI text.
		/// </summary>
		public MemoryWindowFormat Format = new MemoryWindowFormat { DataWidth = MemoryWindowDataWidth.OneByte, DataFormat = MemoryWindowDataFormat.Hexadecimal, TextFormat = MemoryWindowTextFormat.ANSI };
		public bool ShowStatusBar = true;
	}

	public class LiveMemoryWindowSettings : INotifyPropertyChanged
	{
		bool _Enabled;
		bool _BreakOnChanges;
		bool _AutoRefresh;
		int _RefreshTimeout;

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Raises PropertyChanged with the given name. Every setter below calls it, even when the
		/// value did not change.
		/// </summary>
		private void RaisePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		public bool Enabled { get { return _Enabled; } set { _Enabled = value; RaisePropertyChanged("Enabled"); } }
		public bool BreakOnChanges { get { return _BreakOnChanges; } set { _BreakOnChanges = value; RaisePropertyChanged("BreakOnChanges"); } }
		public bool AutoRefresh { get { return _AutoRefresh; } set { _AutoRefresh = value; RaisePropertyChanged("AutoRefresh"); } }
		public int RefreshTimeout { get { return _RefreshTimeout; } set { _RefreshTimeout = value; RaisePropertyChanged("RefreshTimeout"); } }
	}
}
