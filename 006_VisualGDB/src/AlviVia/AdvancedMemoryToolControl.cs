using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalleRio;
using GalleRio.CppEngine;
using GalleRio.GUI;
using GalleRio.IntelliSense;

namespace AlviVia
{
	/// <summary>
	/// Memory tool window content: an address expression with its history, and rows of 16 bytes in
	/// hexadecimal and as text, read through the session's memory accessor. Bytes that could not
	/// be read show as "??".
	/// </summary>
	public class AdvancedMemoryToolControl : UserControl, IToolWindowBase, IAdvancedMemoryView
	{
		const int BytesPerRow = 16, RowCount = 32;
		const int MaxHistory = 20;

		readonly ComboBox _Expression = new ComboBox { IsEditable = true, MinWidth = 200, Margin = new Thickness(2) };
		readonly TextBox _Contents = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas, Courier New"), HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		readonly TextBlock _Status = new TextBlock { Margin = new Thickness(2) };

		IBackgroundMemoryAccessorEx _Accessor;
		MemoryWindowPreferences _Preferences;
		int _Number;
		ulong? _Address;
		IMemoryReadOperation _PendingRead;

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		public AdvancedMemoryToolControl(IAdvancedControlHost host)
		{
			// The host's memory window font is used when it has one.
			var visual = host?.GetMemoryVisualSettings();
			if (visual?.Font != null)
				_Contents.FontFamily = visual.Value.Font.FontFamily;
			if (visual?.FontSize > 0)
				_Contents.FontSize = visual.Value.FontSize;
			var go = new Button { Content = "Go", Margin = new Thickness(2), Padding = new Thickness(6, 0, 6, 0) };
			go.Click += (s, e) => Go();
			_Expression.KeyDown += (s, e) =>
			{
				if (e.Key == Key.Enter)
					Go();
			};

			var top = new DockPanel();
			DockPanel.SetDock(go, Dock.Right);
			top.Children.Add(go);
			top.Children.Add(_Expression);

			var root = new DockPanel();
			DockPanel.SetDock(top, Dock.Top);
			DockPanel.SetDock(_Status, Dock.Bottom);
			root.Children.Add(top);
			root.Children.Add(_Status);
			root.Children.Add(_Contents);
			Content = root;
			_Status.Text = "No debug session";
		}

		public bool HasAccessor => _Accessor != null;

		/// <summary>
		/// Takes effect only when the session's accessor supports live reads; the memory is read
		/// again at once.
		/// </summary>
		public bool UseLiveEngine
		{
			get { return _UseLiveEngine; }
			set
			{
				if (_UseLiveEngine == value)
					return;
				_UseLiveEngine = value;
				Reload();
			}
		}

		bool _UseLiveEngine;

		bool LiveReads => _UseLiveEngine && _Accessor?.SupportsLiveMode == true;

		/// <summary>
		/// The address is shown as it is (not evaluated as an expression, whose address-of mode
		/// would not apply to a number); without a session only the expression box is filled.
		/// </summary>
		public void GoToAddress(ulong address)
		{
			string expression = "0x" + address.ToString("x");
			_Expression.Text = expression;
			if (_Accessor == null)
				return;
			_Address = address;
			RememberAndReload(expression);
		}

		/// <summary>
		/// Switches the window to another session's accessor (or to none); the window's saved
		/// expression history comes from the accessor's preferences for this window number.
		/// </summary>
		public void AttachMemoryAccessor(int number, IBackgroundMemoryAccessorEx accessor)
		{
			if (_Accessor != null)
			{
				_Accessor.ContentsInvalidated -= Accessor_ContentsInvalidated;
				_Accessor.SessionExiting -= Accessor_SessionExiting;
			}
			_PendingRead?.Cancel();
			_PendingRead = null;
			_Number = number;
			_Accessor = accessor;
			_Address = null;
			_Contents.Text = "";
			if (accessor == null)
			{
				_Status.Text = "No debug session";
				return;
			}

			accessor.ContentsInvalidated += Accessor_ContentsInvalidated;
			accessor.SessionExiting += Accessor_SessionExiting;
			_Preferences = accessor.GetPreferences(number) ?? new MemoryWindowPreferences();
			var history = _Preferences.ExpressionHistory ?? new string[0];
			_Expression.ItemsSource = history;
			_Status.Text = "";
			if (history.Length > 0)
			{
				_Expression.Text = history[0];
				Go();
			}
		}

		void Accessor_ContentsInvalidated(object sender, EventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(Reload));
		}

		void Accessor_SessionExiting(object sender, EventArgs e)
		{
			Dispatcher.BeginInvoke(new Action(() => AttachMemoryAccessor(_Number, null)));
		}

		/// <summary>
		/// Evaluates the expression to an address, puts it first in the history and reads the memory
		/// there.
		/// </summary>
		void Go()
		{
			string expression = _Expression.Text?.Trim();
			if (_Accessor == null || string.IsNullOrEmpty(expression))
				return;
			try
			{
				_Address = _Accessor.EvaluateAddressExpression(expression, _Preferences.TakeAddressMode);
			}
			catch (Exception ex)
			{
				_Status.Text = ex.Message;
				return;
			}

			RememberAndReload(expression);
		}

		/// <summary>
		/// Puts the expression first in the history and reads the memory at the current address.
		/// </summary>
		void RememberAndReload(string expression)
		{
			var history = new[] { expression }.Concat((_Preferences.ExpressionHistory ?? new string[0]).Where(h => h != expression)).Take(MaxHistory).ToArray();
			_Preferences.ExpressionHistory = history;
			_Accessor.SetPreferences(_Number, _Preferences);
			_Expression.ItemsSource = history;
			_Expression.Text = expression;
			Reload();
		}

		void Reload()
		{
			if (_Accessor == null || _Address == null)
				return;
			if (!_Accessor.IsContentsReadable(LiveReads))
			{
				_Status.Text = "Memory cannot be read now";
				return;
			}

			_PendingRead?.Cancel();
			var op = _Accessor.ReadAsync(_Address.Value, BytesPerRow * RowCount, LiveReads, false);
			_PendingRead = op;
			_Status.Text = "Reading...";
			op.Done += (s, e) => Dispatcher.BeginInvoke(new Action(() =>
			{
				// A read replaced by a newer one is dropped.
				if (op != _PendingRead)
					return;
				_PendingRead = null;
				_Contents.Text = FormatRows(op, _Accessor?.AddressSizeInBytes ?? 4);
				_Status.Text = _Accessor?.AnnotateAddress(op.Address) ?? "";
			}));
			op.Start();
		}

		/// <summary>
		/// Result starts SkippedBytes after Address; bytes before it, past its end, or whose state is
		/// Inaccessible or Missing are unknown.
		/// </summary>
		static string FormatRows(IMemoryReadOperation op, int addressSize)
		{
			var result = op.Result ?? new byte[0];
			var states = op.ByteStates;
			var text = new StringBuilder();
			for (int row = 0; row * BytesPerRow < op.RequestedLength; row++)
			{
				var hex = new StringBuilder();
				var chars = new StringBuilder();
				for (int col = 0; col < BytesPerRow && row * BytesPerRow + col < op.RequestedLength; col++)
				{
					int index = row * BytesPerRow + col - op.SkippedBytes;
					bool known = index >= 0 && index < result.Length;
					if (known && states != null && index < states.Length)
						known = states[index] != EditableByteState.Inaccessible && states[index] != EditableByteState.Missing;
					if (known)
					{
						byte b = result[index];
						hex.Append(b.ToString("x2")).Append(' ');
						chars.Append(b >= 32 && b < 127 ? (char)b : '.');
					}
					else
					{
						hex.Append("?? ");
						chars.Append('?');
					}
				}
				ulong address = op.Address + (ulong)(row * BytesPerRow);
				text.Append("0x").Append(address.ToString("x" + addressSize * 2)).Append("  ")
					.Append(hex.ToString().PadRight(BytesPerRow * 3)).Append(' ').Append(chars).AppendLine();
			}
			return text.ToString();
		}

		public void OnToolWindowActivating()
		{
			_Expression.Focus();
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
		}

		public void OnToolWindowClosed()
		{
			_PendingRead?.Cancel();
			_PendingRead = null;
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
			if (isVisible)
				Reload();
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
			Cursor = loadInProgress ? Cursors.Wait : null;
		}
	}
}
