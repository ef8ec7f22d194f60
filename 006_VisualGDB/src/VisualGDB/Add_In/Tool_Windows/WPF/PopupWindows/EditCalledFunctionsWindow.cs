/*
 * Shows a modal dialog that lists every given symbol with a checkbox and returns the checked ones
 * as explicit function calls. Symbols that already have a call from the calling function start
 * checked. Run builds one Record per symbol, matching each to an existing call by target name. It
 * then passes the records to a controller that becomes the window's data context. The controller
 * rebuilds a filtered, sorted view whenever the filter text changes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;
using static VisualGDB.Backend.Embedded.MemoryExplorer.MemoryExplorerStackAnalyzerController.ExplicitRuleDatabase;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Add_In.Tool_Windows.WPF.PopupWindows
{
	/// <summary>
	/// Interaction logic for EditCalledFunctionsWindow.xaml
	/// </summary>
	public partial class EditCalledFunctionsWindow : Window
	{
		public EditCalledFunctionsWindow()
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}


		public static ExplicitFunctionCall[] Run(string injectedCallsFile, string callingSymbol, ExplicitFunctionCall[] calls, SymbolEntry[] symbols)
		{
			var demangler = NameDemangler.Create();
			// Existing calls keyed by target name, so each symbol can look up its call.
			var callDict = calls.EnsureNotNull().ToOverridingDictionary(c => c.Target);

			var controller = new ControllerImpl(injectedCallsFile, callingSymbol, symbols.Select(s => new ControllerImpl.Record(demangler, callDict.GetOrDefault(s.Name), s)).ToArray());
			var wnd = new EditCalledFunctionsWindow() { DataContext = controller };
			// Anything other than a confirmed dialog yields null, distinct from the empty array
			// returned when the user confirms with nothing checked.
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				return null;

			// Previously existing calls are returned as the same objects; newly checked symbols
			// get a fresh call targeting the raw symbol name.
			return controller.Records.Where(r => r.IsChecked).Select(r => r.AssociatedCall ?? new ExplicitFunctionCall { Target = r.Symbol.Name }).ToArray();
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public string InjectedCallsFile { get; }
			public string CallingSymbol { get; }
			public class Record
			{
				NameDemangler _Demangler;
				public ExplicitFunctionCall AssociatedCall;
				public SymbolEntry Symbol;

				public Record(NameDemangler Demangler, ExplicitFunctionCall associatedCall, SymbolEntry symbol)
				{
					_Demangler = Demangler;
					AssociatedCall = associatedCall;
					// A record starts checked exactly when the symbol already had a call.
					IsChecked = associatedCall != null;
					Symbol = symbol;
				}

				public bool IsChecked { get; set; }

				public override string ToString()
				{
					// Display text, also used for filtering and sorting, is the demangled name. It
					// falls back to the raw name when there is no demangler or demangling gives
					// null.
					return _Demangler?.Demangle(Symbol.Name) ?? Symbol.Name;
				}
			}

			string _Filter;

			public string Filter { get => _Filter; set { _Filter = value; OnPropertyChanged("Filter"); ApplyFilter(); } }

			public ControllerImpl(string injectedCallsFile, string callingSymbol, Record[] records)
			{
				InjectedCallsFile = PathHelper.NormalizeFilePath(injectedCallsFile);
				CallingSymbol = callingSymbol;
				Records = records;
				// Fills FilteredRecords up front, so all records show before any filter is typed.
				ApplyFilter();
			}

			void ApplyFilter()
			{
				// An empty filter keeps every record; otherwise only case-insensitive matches are
				// kept. Checked records come first, then each group is sorted alphabetically by
				// lowercase display name.
				FilteredRecords = Records?.Where(r => string.IsNullOrEmpty(_Filter) || r.ToString().ContainsInsensitive(_Filter)).OrderBy(r => r.IsChecked ? 0 : 1).ThenBy(r => r.ToString().ToLower()).ToArray();
			}

			public readonly Record[] Records;
			Record[] _FilteredRecords;
			public Record[] FilteredRecords { get => _FilteredRecords; set { _FilteredRecords = value; OnPropertyChanged("FilteredRecords"); } }
		}
	}
}
