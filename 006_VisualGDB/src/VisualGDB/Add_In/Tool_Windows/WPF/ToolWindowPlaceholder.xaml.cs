/*
 * Stands in for a tool window, showing a fixed inactive message and a button that calls the close
 * handler given by the creator, with any exception from that handler shown through MessageDialogs.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using MeldeTia.Tools;
using GalleRio.GUI;
using VelmeNex.WPF;
using Dravidor;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// Interaction logic for ToolWindowPlaceholder.xaml
	/// </summary>
	public partial class ToolWindowPlaceholder : UserControl
	{
		Action _CloseHandler;
		public ToolWindowPlaceholder(Action closeHandler)
		{
			InitializeComponent();

			// Stored for the button click; the constructor neither calls it nor checks it for
			// null.
			_CloseHandler = closeHandler;

			label.Text = "VisualKernel is inactive because no compatible projects are loaded.";
			closeButton.Content = "Close all inactive VisualKernel windows";
		}

		private void CloseAll_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				_CloseHandler();
			}
			catch (Exception ex)
			{
				MessageDialogs.HandleException(ex);
			}
		}
	}
}
