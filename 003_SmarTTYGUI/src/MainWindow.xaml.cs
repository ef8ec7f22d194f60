using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using SmarTTY.GUI.Backend;
using SmarTTY.GUI.Styles;
using VisualTTY;

namespace SmarTTY.GUI
{
	/// <summary>
	/// The terminal program's main window: a menu, a tab for each SSH session holding the session's
	/// terminal and editor tabs, and a status bar. All its state is in the MainWindowController it
	/// shows.
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>The theme's resources merged into this window; ApplyTheme replaces them.</summary>
		internal ResourceDictionary _ThemeDictionary;

		public MainWindowController Controller { get; }

		public MainWindow()
		{
			InitializeComponent();
			DataContext = Controller = new MainWindowController(this);
			Controller.OnLastSessionClosed += () => Dispatcher.BeginInvoke(new Action(Close));
		}

		/// <summary>
		/// Opens the window on a connected session, with one terminal tab; a job's command runs in
		/// that tab (echoed there when the job asks for it).
		/// </summary>
		public MainWindow(SshConnectionWorker session, SSHConnectionSettings settings, SmarTTYJob job = null)
			: this()
		{
			bool runsCommand = !string.IsNullOrEmpty(job?.Command);
			var wrapper = Controller.AddSession(session, settings, createFirstPage: !runsCommand);
			if (runsCommand)
				wrapper.CreateNewTerminalPage(false, new InitialCommand(job.Command, job.EchoInitialCommand));
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			base.OnClosing(e);
			if (e.Cancel)
				return;
			try
			{
				Controller.ExportPreferences(CommonGUIPreferences.Get());
			}
			catch
			{
				// Preferences that cannot be stored do not keep the window open.
			}
		}

		protected override void OnClosed(EventArgs e)
		{
			base.OnClosed(e);
			Controller.Dispose();
		}

		#region Theme
		/// <summary>
		/// Puts the theme's brushes and styles into the window's resources, in place of the theme
		/// applied before (kept in themeDictionary), and makes the window take its colors from them.
		/// </summary>
		public static void ApplyTheme(Window window, SmarTTYTheme theme, ref ResourceDictionary themeDictionary)
		{
			if (themeDictionary != null)
				window.Resources.MergedDictionaries.Remove(themeDictionary);
			themeDictionary = CreateThemeDictionary(theme);
			window.Resources.MergedDictionaries.Add(themeDictionary);
			window.SetResourceReference(BackgroundProperty, WindowBackgroundKey);
			window.SetResourceReference(ForegroundProperty, StyleKeys.MainWindowText);
		}

		const string WindowBackgroundKey = "WindowBackground";

		static ResourceDictionary CreateThemeDictionary(SmarTTYTheme theme)
		{
			bool dark = theme == SmarTTYTheme.Dark;
			var dict = new ResourceDictionary();
			void AddBrush(string key, Color color)
			{
				var brush = new SolidColorBrush(color);
				brush.Freeze();
				dict[key] = brush;
			}

			AddBrush(WindowBackgroundKey, dark ? Color.FromRgb(37, 37, 38) : SystemColors.ControlColor);
			AddBrush(StyleKeys.MainWindowText, dark ? Color.FromRgb(241, 241, 241) : SystemColors.ControlTextColor);
			AddBrush(StyleKeys.ActiveTabBackground, dark ? Color.FromRgb(0, 122, 204) : Color.FromRgb(204, 228, 247));
			AddBrush(StyleKeys.HyperlinkColor, dark ? Color.FromRgb(86, 156, 214) : Colors.Blue);
			AddBrush(StyleKeys.ActiveHyperlinkColor, dark ? Color.FromRgb(156, 220, 254) : Colors.Red);
			AddBrush(StyleKeys.DynamicButtonHoverBackground, dark ? Color.FromRgb(62, 62, 64) : Color.FromRgb(229, 241, 251));
			AddBrush(StyleKeys.DynamicButtonHoverBorder, dark ? Color.FromRgb(0, 122, 204) : Color.FromRgb(0, 120, 215));
			AddBrush(StyleKeys.DynamicButtonPressedBackground, dark ? Color.FromRgb(0, 122, 204) : Color.FromRgb(204, 228, 247));
			AddBrush(StyleKeys.DynamicButtonPressedBorder, dark ? Color.FromRgb(0, 84, 153) : Color.FromRgb(0, 84, 153));

			var scrollBarStyle = new Style(typeof(ScrollBar));
			if (dark)
			{
				scrollBarStyle.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(62, 62, 66))));
				scrollBarStyle.Setters.Add(new Setter(ForegroundProperty, new SolidColorBrush(Color.FromRgb(104, 104, 104))));
			}
			dict["MainWindowScrollBar"] = scrollBarStyle;
			return dict;
		}
		#endregion

		/// <summary>
		/// Enables the commands that need a connected session only while one is active; the
		/// controller calls this on every status refresh.
		/// </summary>
		public void UpdateContextMenu()
		{
			var session = Controller.ActiveSession;
			bool connected = session?.Session != null && !session.IsInactive;
			mnuOpenFile.IsEnabled = mnuSCP.IsEnabled = mnuTools.IsEnabled = connected;
			bool hasTab = session?.ActiveTab?.EditorControl != null;
			mnuEdit.IsEnabled = mnuCloseTab.IsEnabled = hasTab;
		}

		MainWindowController.MenuCommandHandlersImpl Commands => Controller.MenuCommandHandlers;

		void SessionTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (e.OriginalSource != sessionTabs)
				return;
			// The last session tab is a placeholder for connecting to another machine: choosing it
			// asks for the connection (the controller moves the selection back by itself).
			if (sessionTabs.SelectedItem is SessionWrapper wrapper && wrapper.Session == null && Controller.AllSessions.Count > 1)
				Dispatcher.BeginInvoke(new Action(Commands.NewSession), DispatcherPriority.ApplicationIdle);
		}

		#region Menu commands
		void NewSession_Click(object sender, RoutedEventArgs e) => Commands.NewSession();
		void OpenFile_Click(object sender, RoutedEventArgs e) => Commands.OpenFile();
		void SaveFile_Click(object sender, RoutedEventArgs e) => Commands.SaveFile();
		void CloseTab_Click(object sender, RoutedEventArgs e) => Commands.CloseTab();
		void Exit_Click(object sender, RoutedEventArgs e) => Close();
		void Copy_Click(object sender, RoutedEventArgs e) => Commands.Copy();
		void Paste_Click(object sender, RoutedEventArgs e) => Commands.Paste();
		void CopyAll_Click(object sender, RoutedEventArgs e) => Commands.CopyAll();
		void Search_Click(object sender, RoutedEventArgs e) => Commands.Search();
		void UploadFile_Click(object sender, RoutedEventArgs e) => Commands.UploadFile();
		void DownloadFile_Click(object sender, RoutedEventArgs e) => Commands.DownloadFile();
		void QuickDownload_Click(object sender, RoutedEventArgs e) => Commands.QuickDownload();
		void UploadDir_Click(object sender, RoutedEventArgs e) => Commands.UploadDir();
		void DownloadDir_Click(object sender, RoutedEventArgs e) => Commands.DownloadDir();
		void SCPTransfers_Click(object sender, RoutedEventArgs e) => Commands.SCPTransfers();
		void MakeLog_Click(object sender, RoutedEventArgs e) => Commands.MakeLog();
		void ReplayLog_Click(object sender, RoutedEventArgs e) => Commands.ReplayLog();
		void SetupPublicKey_Click(object sender, RoutedEventArgs e) => Commands.SetupPublicKey();
		void Settings_Click(object sender, RoutedEventArgs e) => Commands.Settings();
		void About_Click(object sender, RoutedEventArgs e) => Commands.About();

		/// <summary>
		/// Lets the user pick packages to install or remove, then runs the package manager's command
		/// line in a new terminal tab, where it can ask for the password.
		/// </summary>
		void PackageManager_Click(object sender, RoutedEventArgs e)
		{
			var session = Controller.ActiveSession;
			if (session?.Session == null)
				return;
			var wnd = new PackageManagerWindow(session) { Owner = this };
			ApplyTheme(wnd, Controller.Settings.Theme, ref wnd._ThemeDictionary);
			if (wnd.ShowDialog() == true && !string.IsNullOrEmpty(wnd.CommandLine))
				session.CreateNewTerminalPage(false, new InitialCommand(wnd.CommandLine, true));
		}
		#endregion

		#region Session recovery
		static T ContextOf<T>(object sender) where T : class => (sender as FrameworkElement)?.DataContext as T;

		void FixerReconnect_Click(object sender, RoutedEventArgs e) => ContextOf<SessionWrapper.SessionFixer>(sender)?.Reconnect();
		void FixerClose_Click(object sender, RoutedEventArgs e) => ContextOf<SessionWrapper.SessionFixer>(sender)?.Close();
		void FixerIgnore_Click(object sender, RoutedEventArgs e) => ContextOf<SessionWrapper.SessionFixer>(sender)?.Ignore();
		#endregion

		#region File transfers
		void SCPRemoveCompleted_Click(object sender, RoutedEventArgs e) => ContextOf<SCPController>(sender)?.RemoveCompleted();
		void SCPClose_Click(object sender, RoutedEventArgs e) => ContextOf<SCPController>(sender)?.Close();
		void SCPCancel_Click(object sender, RoutedEventArgs e) => ContextOf<SCPController.TransferObject>(sender)?.Cancel();
		void SCPRetry_Click(object sender, RoutedEventArgs e) => ContextOf<SCPController.TransferObject>(sender)?.Retry();
		void SCPOpenFolder_Click(object sender, RoutedEventArgs e) => ContextOf<SCPController.TransferObject>(sender)?.OpenFolder();
		#endregion

		#region Search bar
		void SearchUp_Click(object sender, RoutedEventArgs e) => ContextOf<TextSearcher>(sender)?.Search(true);
		void SearchDown_Click(object sender, RoutedEventArgs e) => ContextOf<TextSearcher>(sender)?.Search(false);
		void SearchClose_Click(object sender, RoutedEventArgs e) => ContextOf<TextSearcher>(sender)?.Hide();

		void SearchText_KeyDown(object sender, KeyEventArgs e)
		{
			var searcher = ContextOf<TextSearcher>(sender);
			if (searcher == null)
				return;
			if (e.Key == Key.Return)
			{
				(sender as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
				searcher.Search(Keyboard.Modifiers == ModifierKeys.Shift);
				e.Handled = true;
			}
			else if (e.Key == Key.Escape)
			{
				searcher.Hide();
				e.Handled = true;
			}
		}
		#endregion

		/// <summary>Opens a file of the file list in an editor tab, or downloads it.</summary>
		void FileList_FileActionRequested(object sender, FileListControl.FileEventArgs e)
		{
			switch (e.Event)
			{
				case FileListControl.FileEvent.Open:
					var session = Controller.ActiveSession;
					if (session != null)
					{
						try
						{
							Commands.CreateNewEditorTab(session, e.FullPath);
						}
						catch (Exception ex)
						{
							MessageBoxes.Exception(ex);
						}
					}
					break;
				case FileListControl.FileEvent.Download:
					Commands.QuickDownload(e.FullPath);
					break;
			}
		}
	}
}
