/*
 * Builds a byte-by-byte comparison between ELF section contents and target memory read through a
 * debug session, groups differing or unreadable bytes into runs, and serves either side of that
 * comparison to a memory view through a read-only accessor whose reads finish synchronously. The
 * same namespace holds WPF pieces for SSH connections. A connection dialog pushes its password
 * boxes and a user@host shortcut into its controller. A template selector and enum converters feed
 * auth and option lists. A modal window polls until a package check succeeds, and a password
 * prompt runs on the UI thread or on its own STA thread when the UI thread is busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MeldeTia.Tools;
using MeldeTia;
using GalleRio;
using VisualGDB.GUI.WPF;
using VisualTTY.Backend;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Compares each given ELF section against memory; the three arrays are filled once, in the
	/// constructor.
	/// </summary>
	public class MemoryComparisonReport
	{
		public readonly Section[] Sections;
		public readonly MismatchRecord[] Mismatches;
		/// <summary>
		/// Symbols of the ELF file ordered by address; stays null when rawSections is empty, since
		/// it is only assigned inside the section loop.
		/// </summary>
		public readonly SymbolEntry[] SortedSymbols;

		public MemoryComparisonReport(ElfFile elfFile, ElfFile.ElfSection[] rawSections, DebugSession wrapper, IBuildTask progress)
		{
			List<Section> sections = new List<Section>();
			List<MismatchRecord> mismatches = new List<MismatchRecord>();

			// Live mode interrupts the debugged engine first and reads through it directly;
			// otherwise reads go through the debugger, which may leave out leading bytes and
			// report how many.
			bool useLiveMode = wrapper?.DebuggedEngine != null;

			if (useLiveMode)
				wrapper?.DebuggedEngine.InterruptForMemoryComparison();

			if (progress != null)
				progress.ThrowIfCanceled = true;

			foreach (var sec in rawSections)
			{
				var exp = sec.Data;
				// Uses the physical address when the ELF gives one, else the header's virtual
				// address; size is the on-disk size, so the loop below covers that many bytes even
				// if Data is shorter.
				var addr = sec.ElfPhysicalAddress ?? sec.Header.VirtualAddress;
				int size = (int)sec.Header.OnDiskSize;

				byte[] act;
				uint skippedOffset;

				if (wrapper == null)
				{
					//We're doing a self check in this case
					act = exp.Clone() as byte[];
					// Without a session, the expected bytes are compared against a copy whose
					// second byte is inverted, so the report holds a one-byte mismatch at offset
					// 1.
					act[1] = (byte)~act[1];
					skippedOffset = 0;
				}
				else if (size < 4 * 1024)
					act = ReadDataWithProgress(wrapper, useLiveMode, out skippedOffset, addr, size);
				else
				{
					// Sections of 4096 bytes or more are read in 4096-byte chunks with progress
					// per chunk; e.g. 10000 bytes become reads of 4096, 4096 and 1808 at offsets
					// 0, 4096 and 8192.
					var dataList = new List<byte>();
					skippedOffset = 0;
					for (int start = 0; start < size; )
					{
						var reqSize = Math.Min(size - start, 4096);
						var slice = ReadDataWithProgress(wrapper, useLiveMode, out var so, addr + (uint)start, reqSize);
						// A skip in the first chunk becomes the section-wide offset used in the
						// comparison loop; a skip in a later chunk is filled with zero bytes so
						// the following chunks keep their positions.
						if (so != 0)
						{
							if (start == 0)
								skippedOffset = so;
							else
							{
								slice = Enumerable.Repeat((byte)0, (int)so).Concat(slice).ToArray();
							}
						}
						progress?.ReportTaskProgress(start, size, null);
						start += reqSize;

						dataList.AddRange(slice);
					}
					act = dataList.ToArray();
				}

				Section secData = new Section { Name = sec.Name, Address = addr, EndAddress = addr + (uint)size, Data = new ByteRecord[size] };
				MismatchRecord mismatch = null;

				for (int i = 0; i < size; i++)
				{
					// i is int and skippedOffset uint, so ai is a long and can go negative; with
					// skippedOffset 16, bytes 0..15 get no actual value and byte 16 compares
					// against act[0].
					var ai = i - skippedOffset;
					ByteRecord br = new ByteRecord();
					if (i >= 0 && i < exp.Length)
					{
						br.ExpectedValue = exp[i];
						br.HasExpectedValue = true;
					}

					if (ai >= 0 && ai < act.Length)
					{
						br.ActualValue = act[ai];
						br.HasActualValue = true;
					}

					secData.Data[i] = br;

					// mismatchFound here marks an unreadable byte: true when either side is
					// missing, false when both exist but differ; equal bytes close any open run
					// and are not recorded.
					bool mismatchFound = false;
					if (!br.HasActualValue || !br.HasExpectedValue)
						mismatchFound = true;
					else if (br.ActualValue != br.ExpectedValue)
						mismatchFound = false;
					else
					{
						if (mismatch != null)
						{
							mismatches.Add(mismatch);
							mismatch = null;
						}
						continue;
					}

					// Adjacent differing bytes of the same kind extend the open run, and a change
					// of kind closes it and starts another. E.g. expected 00 00 00 against actual
					// FF FF FF gives one run of 3 with CommonValue FF.
					if (mismatch != null)
					{
						if (mismatch.IsUnreadable == mismatchFound)
						{
							mismatch.Update(br);
							continue;
						}
						else
							mismatches.Add(mismatch);
					}
					// CommonValue starts from the first byte's actual value, which is 0 for a byte
					// with no actual value.
					mismatch = new MismatchRecord { Address = addr + (uint)i, CommonValue = br.ActualValue, IsUnreadable = mismatchFound, SectionName = sec.Name, FirstExpectedValue = br.ExpectedValue };
				}

				if (mismatch != null)
					mismatches.Add(mismatch);

				sections.Add(secData);
				// Recomputed and replaced for each section, and completion is reported per section
				// as well.
				this.SortedSymbols = elfFile.GetSymbols().OrderBy(s => s.Address).ToArray();
				if (progress != null)
					progress.ReportTaskCompletion(true);
			}

			Sections = sections.ToArray();
			Mismatches = mismatches.ToArray();
		}

		/// <summary>
		/// Live mode returns the engine's Read result with no skip; otherwise skippedOffset tells
		/// how many leading bytes of the range are absent from the returned array.
		/// </summary>
		private static byte[] ReadDataWithProgress(DebugSession wrapper, bool useLiveMode, out uint skippedOffset, ulong secAddr, int secSize)
		{
			if (useLiveMode)
			{
				skippedOffset = 0;
				return ((IMemoryAccessor)wrapper.DebuggedEngine).Read(secAddr, secSize, true);
			}

			return wrapper.Debugger.ReadTrimmedMemory(secAddr, secSize, out skippedOffset);
		}

		/// <summary>
		/// One byte of a section; the Has flags say whether each value exists, since a zero value
		/// alone cannot mark a missing byte.
		/// </summary>
		public struct ByteRecord
		{
			public byte ExpectedValue, ActualValue;
			public bool HasExpectedValue;
			public bool HasActualValue;
		}

		public class Section
		{
			public string Name;
			public ulong Address;
			/// <summary>
			/// EndAddress is exclusive: Address plus the on-disk size, equal to Address +
			/// Data.Length.
			/// </summary>
			public ulong EndAddress;
			public ByteRecord[] Data;
		}

		/// <summary>
		/// A run of adjacent bytes that are either all unreadable or all readable but different;
		/// Address is the run's first byte.
		/// </summary>
		public class MismatchRecord
		{
			public string SectionName { get; set; }
			public ulong Address;
			public bool IsUnreadable;
			public byte FirstExpectedValue;
			public byte? CommonValue;
			public int ByteCount = 1;

			/// <summary>
			/// Adds one byte to the run; for readable runs CommonValue drops to null once an actual
			/// value differs from it and then stays null, since null is unequal to every byte.
			/// </summary>
			public void Update(ByteRecord br)
			{
				ByteCount++;
				if (!IsUnreadable && CommonValue != br.ActualValue)
					CommonValue = null;
			}

			/// <summary>
			/// The address prints as eight lowercase hex digits, e.g. "3 bytes at 0x08000100
			/// (.data)".
			/// </summary>
			public string FirstLine
			{
				get
				{
					string sn = "";
					if (!SectionName.IsNullOrEmpty())
						sn = " (" + SectionName + ")";

					if (ByteCount == 1)
						return string.Format("1 byte at 0x{0:x8}", Address) + sn;
					else
						return string.Format("{0} bytes at 0x{1:x8}", ByteCount, Address) + sn;
				}
			}

			public string SecondLine
			{
				get
				{
					// One byte shows both values; longer readable runs show only a shared fill
					// value, or an empty line when the values varied.
					if (IsUnreadable)
						return "memory unreadable";
					else
					{
						if (ByteCount == 1)
							return string.Format("expected {0:X2}, got {1:X2}", FirstExpectedValue, CommonValue);
						else if (CommonValue != null)
							return string.Format("filled with {0:X2}", CommonValue.Value);
						else
							return "";
					}
				}
			}
		}
	}

	/// <summary>
	/// Presents a finished report to a memory view as read-only memory: writes, watches, break-in
	/// and navigation requests do nothing, and readActualContents picks actual or expected values.
	/// </summary>
	public class MemoryComparisonReportReader : IBackgroundMemoryAccessor, ISimpleBackgroundMemoryReader
	{
		readonly MemoryComparisonReport _Report;
		readonly bool _ReadActualContents;
		MemoryComparisonReport.Section[] _SortedSections;

		public event EventHandler ContentsInvalidated;

		public MemoryComparisonReportReader(MemoryComparisonReport report, bool readActualContents)
		{
			_Report = report;
			_ReadActualContents = readActualContents;
			// Ordered by start address so RunSynchronously can take the first section ending after
			// the requested address.
			_SortedSections = report.Sections.OrderBy(s => s.Address).ToArray();
		}

		public void AddToLiveVariables(ulong start, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
		{
		}

		public void AddToVisualWatch(ulong start, int count, MemoryWindowDataWidth dataWidth, MemoryWindowDataFormat dataFormat)
		{
		}

		public void RequestBreakIn(string message)
		{
		}

		public void GoToLocation(AnnotatedMemoryRegion annotation)
		{
		}

		public void WriteSync(ulong address, byte[] bytes, bool useLiveEngine)
		{
		}

		/// <summary>
		/// useLiveEngine is ignored; data always comes from the report.
		/// </summary>
		public IMemoryReadOperation ReadAsync(ulong address, int byteCount, bool useLiveEngine, bool retrieveRegionAnnotations)
		{
			return new Operation(this, address, byteCount, retrieveRegionAnnotations);
		}

		class Operation : IMemoryReadOperation
		{
			MemoryComparisonReportReader _Reader;

			public Operation(MemoryComparisonReportReader reader, ulong address, int byteCount, bool retrieveRegionAnnotations)
			{
				_Reader = reader;
				Address = address;
				RequestedLength = byteCount;
			}

			public byte[] Result { get; private set; }
			public ulong Address { get; private set; }
			public int SkippedBytes { get; private set; }
			public int RequestedLength { get; private set; }
			public object Tag { get; set; }
			public AnnotatedMemoryRegion[] RegionAnnotations => null;
			public EditableByteState[] ByteStates { get; private set; }

			public event EventHandler Done;

			public void Cancel()
			{
			}

			/// <summary>
			/// Runs the read inline, so Done fires before Start returns and handlers must be
			/// attached first.
			/// </summary>
			public void Start()
			{
				RunSynchronously();
			}

			public void RunSynchronously()
			{
				// If no section ends after Address, the whole request counts as skipped with no
				// Result; if Address lies in a gap before a section, the gap, capped at
				// RequestedLength, is skipped and Result stays null.
				var si = _Reader._SortedSections.FirstOrDefault(s => s.EndAddress > Address);
				if (si == null)
					SkippedBytes = RequestedLength;
				else if (Address < si.Address)
					SkippedBytes = (int)Math.Min(si.Address - Address, (ulong)RequestedLength);
				else
				{
					var max = si.Address + (uint)si.Data.Length;
					// Inside a section, copies up to its end: for a section at 0x1000 of 0x100
					// bytes, a request at 0x10F0 for 0x40 bytes copies 0x10 bytes.
					var sz = max - Address;

					int skippedBytes = (int)Math.Min(sz, (ulong)RequestedLength);
					Result = new byte[skippedBytes];
					ByteStates = new EditableByteState[skippedBytes];
					int src = (int)(Address - si.Address);
					for (int i = 0; i < skippedBytes; i++)
					{
						Result[i] = _Reader._ReadActualContents ? si.Data[src].ActualValue : si.Data[src].ExpectedValue;
						// Inaccessible when the chosen side is missing; Changed marks any byte
						// whose two values differ, whichever side is shown.
						if (!(_Reader._ReadActualContents ? si.Data[src].HasActualValue : si.Data[src].HasExpectedValue))
							ByteStates[i] = EditableByteState.Inaccessible;
						else if (si.Data[src].ActualValue != si.Data[src].ExpectedValue)
							ByteStates[i] = EditableByteState.Changed;
						else
							ByteStates[i] = EditableByteState.Normal;

						src++;
					}

					// RequestedLength shrinks to the number of bytes actually returned.
					if (skippedBytes > 0)
						RequestedLength = skippedBytes;
				}
				Done?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Interaction logic for NewSSHConnectionWindow.xaml
	/// </summary>
	public partial class NewSSHConnectionWindow : Window
	{
		public VisualTTY.Backend.NewConnectionController Controller { get; }

		public NewSSHConnectionWindow(VisualTTY.SSHConnectionSettings settings, VisualTTY.Backend.NewConnectionController.WindowCustomization customization)
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);

			// The controller drives the dialog; setting DialogResult from CloseRequested closes
			// the window when it was shown modally.
			DataContext = Controller = new VisualTTY.Backend.NewConnectionController(settings, customization, this.Dispatcher);
			Controller.CloseRequested += (r) => { this.DialogResult = r;  };
			Controller.ReportException += Controller_ReportException;
		}

		private void Controller_ReportException(Exception ex)
		{
			// A SecurityException selects the password text so it can be retyped, then the error
			// is shown.
			if (ex is System.Security.SecurityException)
			{
				txtPassword?.SelectAll();
				txtPassword?.Focus();
			}

			MessageDialogs.HandleException(ex);
		}

		private void PasswordBox_Loaded(object sender, RoutedEventArgs e)
		{
			// Keeps the loaded box so the exception handler can reach it; txtPassword is null
			// until this runs, hence the null-conditional calls.
			txtPassword = (sender as PasswordBox);
			(sender as PasswordBox).Password = Controller.Password;
		}

		/// <summary>
		/// PasswordBox.Password cannot be data-bound in WPF, so password and passphrase are copied
		/// to and from the controller through these Loaded and PasswordChanged handlers.
		/// </summary>
		private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			Controller.Password = (sender as PasswordBox).Password;
		}

		private void Browse_Click(object sender, RoutedEventArgs e)
		{
			Controller.BrowseForKeyFile();
		}

		private void PassphraseBox_Loaded(object sender, RoutedEventArgs e)
		{
			(sender as PasswordBox).Password = Controller.Passphrase;
		}

		private void PassphraseBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			Controller.Passphrase = (sender as PasswordBox).Password;
		}

		private void OK_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Pushes the focused TextBox's binding into the controller before connecting,
				// since TextBox.Text bindings normally update only on focus loss.
				if (System.Windows.Input.Keyboard.FocusedElement is TextBox tb && tb.GetBindingExpression(TextBox.TextProperty) is var be && be != null)
					be.UpdateSource();

				Controller.Connect();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}

		private void Cancel_Click(object sender, RoutedEventArgs e)
		{
			Controller.Cancel();
		}

		PasswordBox txtPassword;

		/// <summary>
		/// Escape cancels through the controller and is marked handled.
		/// </summary>
		protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
		{
			if (e.Key == System.Windows.Input.Key.Escape)
			{
				Controller.Cancel();
				e.Handled = true;
			}

			base.OnPreviewKeyDown(e);
		}

		private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Typing "user@target" into the host field splits it: UserName becomes "user",
			// HostName "target", and the caret moves to the end of the shortened text.
			string host = Controller?.HostName;

			if (host != null && host.IndexOf('@') is int pos && pos != -1)
			{
				Controller.UserName = host.Substring(0, pos);
				Controller.HostName = host.Substring(pos + 1);
				txtHostName.SelectionStart = txtHostName.Text.Length;
				txtHostName.SelectionLength = 0;
			}
		}
	}

	/// <summary>
	/// Picks one of the three templates set from XAML by the AuthType item; any other item or value
	/// falls back to the base selector.
	/// </summary>
	public class AuthTemplateSelector : System.Windows.Controls.DataTemplateSelector
	{
		public AuthTemplateSelector()
		{
		}

		public System.Windows.DataTemplate Password
		{
			get;
			set;
		}

		public System.Windows.DataTemplate PublicKey
		{
			get;
			set;
		}

		public System.Windows.DataTemplate OpenSSHKey
		{
			get;
			set;
		}

		public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
		{
			if (item is VisualTTY.AuthType)
			{
				switch ((VisualTTY.AuthType)item)
				{
					case VisualTTY.AuthType.OpenSSHKey:
						return OpenSSHKey;
					case VisualTTY.AuthType.PublicKey:
						return PublicKey;
					case VisualTTY.AuthType.Password:
						return Password;
				}
			}
			return base.SelectTemplate(item, container);
		}
	}

	/// <summary>
	/// Turns an enum value into the array of its type's values, leaving out those whose field
	/// carries HideInUiAttribute; arrays are cached per enum type.
	/// </summary>
	public class EnumValueFetcher : System.Windows.Data.IValueConverter
	{
		Dictionary<Type, Array> _ValueDict = new Dictionary<Type, Array>();

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Null or non-enum input gives an empty string array.
			if (value == null)
				return new string[0];

			var type = value.GetType();

			if (!type.IsEnum)
				return new string[0];

			if (_ValueDict.TryGetValue(type, out var arr))
				return arr;

			return _ValueDict[type] = GetEnumValues(type);
		}

		Array GetEnumValues(Type type)
		{
			List<object> vals = new List<object>();

			foreach (var td in Enum.GetValues(type))
			{
				try
				{
					// A value whose ToString matches no field is kept; a value whose attribute
					// lookup throws is dropped, since the add sits inside the try.
					var fiTest = type.GetField(td.ToString());
					if (fiTest != null)
					{
						var fieldAttributes = fiTest.GetCustomAttributes(typeof(HideInUiAttribute), false);
						HideInUiAttribute attrib = (fieldAttributes?.FirstOrDefault()) as HideInUiAttribute;
						if (attrib != null)
							continue;
					}
					vals.Add(td);
				}
				catch
				{

				}
			}

			return vals.ToArray();
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}

	public class EnumValueConverter : System.Windows.Data.IValueConverter
	{
		/// <summary>
		/// Returns the DisplayLabelAttribute text on the enum field named by value, or null when
		/// there is none or the lookup throws.
		/// </summary>
		public static string TryFetchAnnotation(object value)
		{
			if (value != null && value.GetType()?.IsEnum == true)
			{
				try
				{
					var fiTest = value.GetType().GetField(value.ToString());
					if (fiTest != null)
					{
						var fieldAttributes = fiTest.GetCustomAttributes(typeof(DisplayLabelAttribute), false);
						DisplayLabelAttribute attrib = (fieldAttributes?.FirstOrDefault()) as DisplayLabelAttribute;
						if (attrib != null)
							return attrib.Value;
					}
				}
				catch
				{

				}
			}

			return null;
		}

		/// <summary>
		/// Falls back to ToString, so unlabelled enum members show their names and other values
		/// their plain text.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (TryFetchAnnotation(value) is string ann)
				return ann;

			if (value == null)
				return null;

			return value.ToString();
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return null;
		}
	}

	/// <summary>
	/// This window is displayed while waiting for Visual Studio to finish loading the package
	/// </summary>
	public partial class PackageWaitWindow : Window
	{
		DispatcherTimer _Timer;
		Func<bool> _Callback;

		public PackageWaitWindow(Func<bool> checkCallback)
		{
			InitializeComponent();
			_Callback = checkCallback;

			// Polls the callback every 200 ms, starting only once the window has loaded; the timer
			// is disabled in OnClosed.
			_Timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(200) };
			_Timer.Tick += _Timer_Tick;
			this.Loaded += (s, e) => { _Timer.Start();  };
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			_Timer.IsEnabled = false;
		}

		private void _Timer_Tick(object sender, EventArgs e)
		{
			try
			{
				// Closes on the first true result; a throwing callback is ignored and polled again
				// on the next tick.
				if (_Callback?.Invoke() ?? false)
					this.Close();
			}
			catch
			{

			}
		}

		public void CancelWait_Click(object sender, RoutedEventArgs args)
		{
			Close();
		}

		/// <summary>
		/// Blocks in ShowDialog until the check succeeds or the user cancels.
		/// </summary>
		public static void Show(Func<bool> checkCallback)
		{
			var wnd = new PackageWaitWindow(checkCallback);
			wnd.label.Content = "Waiting for Visual Studio to load the VisualKernel package...";
			wnd.ShowDialog();
		}
	}


	/// <summary>
	/// Interaction logic for PasswordRequestWindow.xaml
	/// </summary>
	public partial class PasswordRequestWindow : Window
	{
		public PasswordRequestWindow()
		{
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		/// <summary>
		/// A context's presence enables the save option; only on OK is password updated and, with a
		/// context, SavePassword taken from the checkbox.
		/// </summary>
		private static bool DoAskForPassword(VisualTTY.SSHConnectionSettings settings, ref string password, bool requestingPassphrase, bool topMost, PasswordSavingContext ctx = null)
		{
			var w = new PasswordRequestWindow()
			{
				DataContext = new Controller(settings, requestingPassphrase, ctx != null, ctx?.SudoCommand),
				Topmost = topMost
			};
			w.txtPassword.Password = password ?? "";
			if (HostHelpers.ShowWindowDialog(w) == true)
			{
				password = w.txtPassword.Password;
				if (ctx != null)
					ctx.SavePassword = w.cbSave.IsChecked ?? false;
				return true;
			}

			return false;
		}

		public static bool AskForPassword(VisualTTY.SSHConnectionSettings settings, ref string password, bool requestingPassphrase, PasswordSavingContext ctx = null)
		{
			// Queues the prompt to the UI thread and waits up to 500 ms. The lock makes Started
			// and Canceled exclusive: a queued callback that sees Canceled returns without showing
			// anything, while one that already started is awaited without limit below.
			RequestController ctl = new RequestController { Password = password };

			HostHelpers.TryBeginInvoke(() =>
			{
				try
				{
					lock (ctl)
					{
						if (ctl.Canceled)
							return;
						ctl.Started = true;
					}
					ctl.Result = DoAskForPassword(settings, ref ctl.Password, requestingPassphrase, false, ctx);
				}
				catch (Exception ex)
				{
					MessageDialogs.HandleException(ex);
				}
				finally
				{
					ctl.Done.Set();
				}
			}, false);

			// Finished in time, so the UI thread's outcome is returned.
			if (ctl.Done.WaitOne(500))
			{
				password = ctl.Password;
				return ctl.Result;
			}

			lock (ctl)
			{
				if (!ctl.Started)
					ctl.Canceled = true;
			}


			if (ctl.Canceled)
			{
				//It is possible that the main thread was busy (e.g. compiling).
				//Doing it in the main thread would freeze the plugin, so we're using a modal window on a separate thread instead.
				if (System.Threading.Thread.CurrentThread.GetApartmentState() != System.Threading.ApartmentState.STA)
				{
					// WPF windows need an STA thread, so from any other apartment the prompt runs
					// on a new STA thread that this thread joins; both fallback paths make the
					// window topmost.
					string pwd = password;
					bool done = false;
					var demandPasswordThread = new System.Threading.Thread(() =>
					{
						try
						{
							done = DoAskForPassword(settings, ref pwd, requestingPassphrase, true, ctx);
						}
						catch (Exception ex)
						{
							MessageDialogs.HandleException(ex);
						}
					});

					demandPasswordThread.SetApartmentState(System.Threading.ApartmentState.STA);
					demandPasswordThread.Start();
					demandPasswordThread.Join();

					password = pwd;
					return done;
				}
				else
					return DoAskForPassword(settings, ref password, requestingPassphrase, true, ctx);
			}

			// The UI thread already began the prompt, so this waits for the user's answer.
			ctl.Done.WaitOne();
			password = ctl.Password;
			return ctl.Result;
		}


		/// <summary>
		/// handled is true only when the user confirmed the prompt.
		/// </summary>
		public static void AskForPassword(BackgroundSessionInitiator sender, VisualTTY.SSHConnectionSettings settings, ref string password, ref bool handled, bool requestingPassphrase)
		{
			handled = AskForPassword(settings, ref password, requestingPassphrase, null);
		}

		/// <summary>
		/// Shared by the caller and the queued UI callback; Started and Canceled change only under
		/// a lock on this object, and Done is set in the callback's finally, whether it showed the
		/// prompt or not.
		/// </summary>
		class RequestController
		{
			public bool Started, Canceled;
			public System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);
			public string Password;
			public bool Result;
		}

		public class Controller
		{
			/// <summary>
			/// Passphrase mode sets its own texts; otherwise a sudo command changes the heading and
			/// the OK button text, whose underscore marks the access key.
			/// </summary>
			public Controller(VisualTTY.SSHConnectionSettings settings, bool requestingPassphrase, bool allowSavingPassword, string sudoCommand)
			{
				Settings = settings;
				AllowSavingPassword = allowSavingPassword;
				SUDOCommand = sudoCommand;
				if (requestingPassphrase)
				{
					WindowTitle = "Enter SSH Passphrase";
					Prompt = "Passphrase:";
					Heading = "SSH Keyfile Requires a Passphrase";
				}
				else
				{
					if (sudoCommand != null)
					{
						OKButtonText = "_Run";
						Heading = "Sudo: Password Required";
					}
					else
					{
						Heading = "Password Required";
					}

					WindowTitle = "Enter SSH Password";
					Prompt = "Password:";
				}
			}

			public string SUDOCommand
			{
				get;
			}

			public bool AllowSavingPassword
			{
				get;
			}

			public string OKButtonText { get; } = "_Connect";
			public VisualTTY.SSHConnectionSettings Settings
			{
				get;
			}
			public string Heading
			{
				get;
			}
			public string WindowTitle
			{
				get;
			}
			public string Prompt
			{
				get;
			}
		}
	}

	/// <summary>
	/// Carries a sudo command into the prompt and the user's save-password choice back out; passing
	/// one also enables the save option.
	/// </summary>
	public class PasswordSavingContext
	{
		public string SudoCommand;
		public bool SavePassword;
	}
}
