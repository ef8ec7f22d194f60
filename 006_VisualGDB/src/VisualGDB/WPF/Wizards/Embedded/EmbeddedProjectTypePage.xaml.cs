/*
 * Backs the wizard page where the user picks how an embedded project is created. The constructor
 * builds the XAML, then creates a ControllerImpl that becomes the DataContext and holds all page
 * state. Click and change handlers either forward to that controller or open a help topic.
 * GetVSIcon turns the host's icon into a WPF bitmap for binding.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using VisualGDB.Backend;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.GUI.WPF;
using VisualGDB.TestEngine;
using VisualGDB.Wizard;
using VisualGDB.Wizard.Embedded;
using VisualGDB.Wizard.Windows;

namespace VisualGDB.WPF.Wizards.Embedded
{
	public partial class EmbeddedProjectTypePage
	{
		/// <summary>
		/// Assigned once in the constructor, after InitializeComponent returns; until then it is
		/// null.
		/// </summary>
		internal readonly ControllerImpl Controller;

		public enum NewProjectType
		{
			[DisplayLabel("Embedded Application")]
			Binary,
			[DisplayLabel("Static Library")]
			StaticLibrary,
			[DisplayLabel("Unit Test")]
			UnitTest
		}

		private void AdvancedCMakeHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.CMake2);
		}

		/// <summary>
		/// Passes a null project name to the main constructor.
		/// </summary>
		public EmbeddedProjectTypePage() : this(null)
		{

		}


		private void TestFrameworkSelectionControl_SelectedFrameworkChanged(object sender, System.EventArgs e)
		{
			// The ?. skips selector events raised while InitializeComponent runs, before
			// Controller is assigned.
			Controller?.SelectedFrameworkChanged();
		}

		public void TestCommit()
		{
			Controller.CommitPage(PageBase.CommitMode.Advance);
		}

		/// <summary>
		/// Renders the icon as PNG into a memory stream and loads a BitmapImage from it; any
		/// exception, including a failed icon load, yields null.
		/// </summary>
		public static System.Windows.Media.Imaging.BitmapImage GetVSIcon(int size)
		{
			try
			{
				var devenv = DebugLayoutVisualizer.LoadVisualStudioIcon(size);
				var stream = new System.IO.MemoryStream();

				devenv.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
				// Save leaves the stream at its end, so it is rewound or BitmapImage would read no
				// data.
				stream.Position = 0;

				BitmapImage i = new BitmapImage();
				i.BeginInit();
				i.StreamSource = stream;
				i.EndInit();
				return i;

			}
			catch
			{
				return null;
			}
		}

		public EmbeddedProjectTypePage(string projectName)
		{
			InitializeComponent();
			// testFrameworkSelector is a XAML element and exists only after InitializeComponent,
			// so this line must follow it.
			this.DataContext = Controller = new ControllerImpl(this, projectName, testFrameworkSelector);
		}

		private void Load3rdPartyImporters(object sender, System.Windows.RoutedEventArgs e)
		{
			Controller.Load3rdPartyImporters();
		}

		private void ImporterHelp_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			Controller.ShowImporterHelp();
		}

		private void ImporterCommonHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.Import3rdPartyProjectsHowTo);
		}

		private void ShowSubsystemHelp_Click(object sender, RoutedEventArgs e)
		{
			HelpLauncher.OpenHelp(HelpLauncher.HelpTopic.MSBuildVsCMake);
		}
	}
}
