/*
 * Wizard page for picking a local source directory and an import mode. The control creates its
 * controller and makes it the data context, so bindings in the control read and write the
 * controller's properties. The wizard then validates and commits the page through that controller.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Dravidor;
using VisualGDB.Wizard.Linux;
using MeldeTia.Tools;
using System.IO;
using VelmeNex.WPF;

namespace VisualGDB.WPF.Wizards.Common
{
	/// <summary>
	/// Dialog that allows selecting local files and folders for import.
	/// </summary>
	internal partial class LocalSourceImportPage : UserControl
	{
		public LocalSourceImportPage()
		{
			InitializeComponent();
			// With the controller as DataContext, bindings in the control resolve against
			// SourceRootDirectory and SourceLinkMode.
			this.DataContext = Controller = new ControllerImpl(this);
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WPFWizardPageController
		{
			public ControllerImpl(UIElement control) : base(control, "Import Source")
			{
			}

			public string SourceRootDirectory
			{
				get { return _SourceRootDirectory; }
				// Raising the inputs-valid event on every change signals that
				// CheckInputsAndReturnErrorIfAny may now give a different result.
				set { _SourceRootDirectory = value; OnPropertyChanged(nameof(SourceRootDirectory));  RaiseInputsValidChangedEvent(); }
			}
			string _SourceRootDirectory;

			public SourceImportMode SourceLinkMode
			{
				get { return _SourceLinkMode; }
				// The mode does not raise the inputs-valid event, because the check below ignores
				// it.
				set { _SourceLinkMode = value; OnPropertyChanged(nameof(SourceLinkMode)); }
			}
			SourceImportMode _SourceLinkMode;

			public override string CheckInputsAndReturnErrorIfAny()
			{
				// Only a null or empty path is rejected here. Whether the directory exists is
				// tested at commit time.
				if (SourceRootDirectory.IsNullOrEmpty())
					return "Please select the imported directory.";
				return null;
			}

			private void fsImportRootDir_FilePathChanged(object sender, EventArgs e)
			{
				RaiseInputsValidChangedEvent();
			}

			public override void CommitPage(PageBase.CommitMode commitMode)
			{
				// The existence check runs only when advancing, so other commit modes pass even
				// with a missing path. A failed check throws before base.CommitPage runs.
				if (commitMode == PageBase.CommitMode.Advance && !Directory.Exists(SourceRootDirectory))
					throw new Exception(SourceRootDirectory + " does not exist!");
				base.CommitPage(commitMode);
			}
		}
	}
}
