/*
 * A WPF status bar for header discovery that turns button clicks into events, which subscribers
 * handle. Per-row buttons read their MissingHeaderFileEntry or DiscoveredDirEntry from the clicked
 * element's DataContext. The browse handler works out a root directory from a file the user picks.
 * Two converters support the markup: one renders marker-delimited text with highlighted spans, and
 * one shows an element only when bound values match.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Markup;
using System.Security;
using System.Linq;
using GalleRio.IntelliSense;
using System.Threading;
using System.IO;

namespace AlviVia
{
	public partial class HeaderDiscoveryStatusBar : UserControl
	{
		public HeaderDiscoveryStatusBar()
		{
			InitializeComponent();
			// Takes effect only when the control's parent is a DockPanel.
			DockPanel.SetDock(this, Dock.Top);
		}

		public event Action<string> AddNewSearchDir, AddNewExplicitDir;
		public event Action<string, bool> IgnoreMissingFile, IgnoreFoundDir;
		private void AddNewSearchDirClicked(object sender, RoutedEventArgs e)
		{
			using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
			if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				AddNewSearchDir?.Invoke(dlg.SelectedPath);
		}

		private void IgnoreMissingFilesClicked(object sender, RoutedEventArgs e)
		{
			// Passes a null file name rather than a specific entry, so each subscriber decides
			// what null means.
			IgnoreMissingFile?.Invoke(null, false);
		}

		private void BrowseFileButtonClicked(object sender, RoutedEventArgs e)
		{
			var dlg = new Microsoft.Win32.OpenFileDialog();
			// Takes the missing header's path, which may be relative, from the row the clicked
			// button belongs to.
			string file = (((FrameworkElement)sender).DataContext as MissingHeaderFileEntry)?.FileName;
			if (file == null)
				return;

			var parts = file.Split(new[] { '/', '\\' });
			if (parts.Length < 1)
				return;

			var name = parts[parts.Length - 1];
			// Uses the bare file name as both the label and the pattern, so the dialog lists only
			// files with that exact name.
			dlg.Filter = string.Format("{0}|{1}", name, name);
			if (dlg.ShowDialog() == true)
			{
				string rootDir = null;
				var cand = dlg.FileName;
				// Walks the path components from last to first, checking each against the chosen
				// path. For example, "sys/types.h" and a pick of C:\inc\sys\types.h match
				// "types.h" and then "sys", leaving rootDir as C:\inc. Any component that differs,
				// ignoring case, shows an error instead.
				foreach (var part in Enumerable.Reverse(parts))
				{
					rootDir = Path.GetDirectoryName(cand);
					if (StringComparer.InvariantCultureIgnoreCase.Compare(Path.GetFileName(cand), part) != 0)
					{
						MessageBox.Show(string.Format("{0} does not match {1}", dlg.FileName, file), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}

					cand = rootDir;
				}
					
				AddNewExplicitDir?.Invoke(rootDir);
			}
		}

		private void IgnoreNowClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				var data = ((FrameworkElement)sender).DataContext as MissingHeaderFileEntry;
				if (data == null) return;
				// The false flag asks subscribers to ignore the file for now; the persistent
				// handler passes true. The catch also swallows exceptions thrown by subscribers.
				IgnoreMissingFile?.Invoke(data.FileName, false);
			}
			catch { }
		}

		private void IgnorePersistentClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				var data = ((FrameworkElement)sender).DataContext as MissingHeaderFileEntry;
				if (data == null) return;
				IgnoreMissingFile?.Invoke(data.FileName, true);
			}
			catch { }
		}

		/// <summary>
		/// ThreadStart is used here only as a parameterless void delegate type.
		/// </summary>
		public event ThreadStart ResetCacheAndRetry;
		public event Action<bool> CancelRequested;
		public event ThreadStart BackgroundDiscoveryRequested;
		public event ThreadStart AddSelectedDirectories;

		private void CancelSearchClicked(object sender, RoutedEventArgs e)
		{
			// False cancels only this search; the persistent handler passes true.
			CancelRequested?.Invoke(false);
		}
		
		private void CancelSearchPersistentClicked(object sender, RoutedEventArgs e)
		{
			CancelRequested?.Invoke(true);
		}
		
		private void BackgroundDiscoveryClicked(object sender, RoutedEventArgs e)
		{
			BackgroundDiscoveryRequested?.Invoke();
		}

		private void ResetCacheClicked(object sender, RoutedEventArgs e)
		{
			ResetCacheAndRetry?.Invoke();
		}

		private void IgnoreDirNowClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				var data = ((FrameworkElement)sender).DataContext as DiscoveredDirEntry;
				if (data == null) return;
				IgnoreFoundDir?.Invoke(data.DirPath, false);
			}
			catch { }
		}

		private void IgnoreDirForProjectClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				var data = ((FrameworkElement)sender).DataContext as DiscoveredDirEntry;
				if (data == null) return;
				IgnoreFoundDir?.Invoke(data.DirPath, true);
			}
			catch { }
		}

		private void AddDirectoriesClicked(object sender, RoutedEventArgs e)
		{
			AddSelectedDirectories?.Invoke();
		}
	}

	public class StringToXamlConverter : MarkupExtension, IValueConverter
	{
		public const string HighlightStart = "|~S~|";
		public const string HighlightEnd = "|~E~|";

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is string str)
			{
				var tb = new TextBlock();
				tb.TextWrapping = TextWrapping.Wrap;
				// The text is escaped before it is split. The markers survive this because they
				// contain none of the characters that escaping replaces.
				var todo = SecurityElement.Escape(str);

				// Each start marker must have an end marker after it. For "a|~S~|b|~E~|c", this
				// produces "a", a bold yellow "b", and then the remainder "c".
				while (todo.IndexOf(HighlightStart) != -1)
				{
					tb.Inlines.Add(new Run(todo.Substring(0, todo.IndexOf(HighlightStart))));
					tb.Inlines.Add(new Run(todo.Substring(todo.IndexOf(HighlightStart) + HighlightStart.Length, todo.IndexOf(HighlightEnd) - (todo.IndexOf(HighlightStart) + HighlightStart.Length))) { FontWeight = FontWeights.Bold, Background = Brushes.Yellow });
					todo = todo.Substring(todo.IndexOf(HighlightEnd) + HighlightEnd.Length);
				}

				if (todo.Length > 0)
					tb.Inlines.Add(new Run(todo));

				return tb;
			}

			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			return Convert(value, targetType, parameter, culture);
		}

		/// <summary>
		/// Returning itself lets XAML use the converter inline as a markup extension, with no
		/// resource declaration.
		/// </summary>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}
	}

	public class VisibilityMatcher : IMultiValueConverter
	{
		/// <summary>
		/// Shows the element when the first value equals any later one. An empty array, or a null
		/// in a later slot, throws, and the catch turns that into Collapsed.
		/// </summary>
		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				var src = values[0];
				foreach (var v in values.Skip(1))
					if (v.Equals(src))
						return Visibility.Visible;

				return Visibility.Collapsed;
			}
			catch { return Visibility.Collapsed; }
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
