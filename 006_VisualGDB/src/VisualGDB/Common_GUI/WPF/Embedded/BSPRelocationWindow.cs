/*
 * Shows a dialog that lets the user choose where a project finds its BSP: the shared default copy,
 * or a separate copy at a path relative to the project directory. ControllerImpl extends the
 * simple relocation controller. It first resolves a project-relative BSP back to the regular
 * installed one, so the base class works on the installed copy while this class tracks the
 * project-specific directory. Run builds the controller from the incoming relative path and shows
 * the window; on OK it writes EffectiveRelativePath back through the ref parameter, and that value
 * is null when the default copy is chosen. The OK handler calls Complete, which may copy the BSP
 * or check its package ID, and keeps the dialog open if that throws.
 */
using BSPEngine;
using VelmeNex.WPF.FilesAndLists;
using System;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.TeamSettings;
using VisualGDB.GUI.WPF;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF.Embedded
{
	partial class BSPRelocationWindow
	{

		/// <summary>
		/// Set once in the constructor and also used as the DataContext, so the XAML bindings and
		/// the click handlers share this one controller.
		/// </summary>
		public readonly ControllerImpl Controller;

		public class ControllerImpl : SimpleBSPRelocationWindow.ControllerImpl
		{
			/// <summary>
			/// Base directory against which relative BSP paths are resolved, and to which
			/// EffectiveRelativePath is made relative.
			/// </summary>
			private string _ProjectDirectory;
			private string _RelativePath;

			/// <summary>
			/// False when FindRegularBSP found no installed BSP with the same package ID; Complete
			/// then skips the package ID check.
			/// </summary>
			public bool HasRegularBSP => _BSP != null;

			//This method "creates" the regular LoadedBSP instance that will contain the regular directory in its Directory property.
			private static LoadedBSP FindRegularBSP(LoadedBSP bsp)
			{
				// A BSP loaded from any other source is already the regular one and is passed
				// through unchanged.
				if (bsp.Source != LoadedBSP.BSPSource.RelativePathReference)
					return bsp;

				// Merges the toolchain's built-in BSPs with those the BSP manager lists for this
				// package ID, keeps the matching ones and takes the first in
				// LoadedBspPriorityComparer order; the result is null if none match.
				return bsp.Toolchain.LoadBuiltInBSPs().Concat(HostHelpers.BspManager.GetBspsForToolchain(bsp.Toolchain, bsp.BSP.PackageID)).Where(b => b.BSP.PackageID == bsp.BSP.PackageID).OrderBy(b => b, new BspPriorityComparer.LoadedBspPriorityComparer()).FirstOrDefault();
			}

			/// <summary>
			/// The base constructor receives the resolved regular BSP rather than the
			/// project-relative one, so its custom-directory logic refers to the installed
			/// location.
			/// </summary>
			public ControllerImpl(LoadedBSP bsp, string projectDirectory, string relativePath) : base(FindRegularBSP(bsp))
			{
				_ProjectDirectory = projectDirectory;
				_RelativePath = relativePath;
				// Exactly one of the two flags is set here. A null path selects the default copy;
				// otherwise the path is made absolute for display, e.g. project /work/proj with
				// ../bsp gives /work/bsp.
				if (relativePath == null)
					UseDefaultCopy = true;
				else
				{
					UseSeparateCopy = true;
					ProjectSpecificBSPDirectory = Path.GetFullPath(Path.Combine(_ProjectDirectory, relativePath));
				}

			}

			public bool UseDefaultCopy { get { return _UseDefaultCopy; } set { _UseDefaultCopy = value; OnPropertyChanged(nameof(UseDefaultCopy)); } }
			public bool UseSeparateCopy { get { return _UseSeparateCopy; } set { _UseSeparateCopy = value; OnPropertyChanged(nameof(UseSeparateCopy)); } }
            /// <summary>
            /// Reports whether the regular BSP has a multi-version context. BspLocationManager is
            /// called only when the value actually changes, so setting the current value just
            /// raises PropertyChanged.
            /// </summary>
            public bool AllowMultipleBSPInstances
            {
                get 
                {
                    return _BSP?.MultiVersionContext != null;
                } 
                set
                {
                    if (value != AllowMultipleBSPInstances)
                    {
                        if(value)
                            BspLocationManager.EnableMultiVersion(_BSP);
                        else
                        {
                            var settings = HostHelpers.DefaultContext.TeamSettings?.TeamSettings;
                            // SharedPackageID is a struct, so with no match FirstOrDefault gives an
                            // entry whose ID is null. A non-null result means the package is shared
                            // via Team Settings.
                            var packageID = settings?.SharedPackages?.FirstOrDefault(p => p.ID == _BSP.BSP.PackageID).ID;
                            // The refusal happens before DisableMultiVersion runs, so the BSP
                            // keeps multi-version mode and the exception goes to the caller.
                            if (packageID != null)
                                throw new UserFacingException("Cannot disable multi-version mode for a BSP that is shared via Team Settings. Please stop sharing it first.");

                            BspLocationManager.DisableMultiVersion(_BSP);
                        }
                    }

  					OnPropertyChanged("AllowMultipleBSPInstances");
                }
            }
            private string _ProjectSpecificBSPDirectory;
			private bool _UseDefaultCopy;
			private bool _UseSeparateCopy;

			public string ProjectSpecificBSPDirectory
			{
				get => _ProjectSpecificBSPDirectory;
				set
				{
					_ProjectSpecificBSPDirectory = value;
                    OnPropertyChanged(nameof(ProjectSpecificBSPDirectory));
				}
			}

			/// <summary>
			/// The value Run hands back. It is null for the default copy; an absolute directory
			/// becomes a path relative to the project, possibly with parent traversal; text that is
			/// already relative is returned unchanged.
			/// </summary>
			public string EffectiveRelativePath
			{
				get
				{
					if (!UseSeparateCopy)
						return null;

					if (Path.IsPathRooted(ProjectSpecificBSPDirectory))
						return PathUtils.GetRelativeNameWithParentTraversal(_ProjectDirectory, ProjectSpecificBSPDirectory, false);

					return ProjectSpecificBSPDirectory;

				}
			}

			/// <summary>
			/// Base Complete runs first and may move the regular BSP. Then, for a separate copy, a
			/// directory without BSP.xml triggers an offer to copy the BSP there, while an existing
			/// BSP.xml must carry the regular BSP's package ID.
			/// </summary>
			public override void Complete()
			{
				base.Complete();
				if (UseSeparateCopy)
				{
                    if (string.IsNullOrEmpty(ProjectSpecificBSPDirectory))
                        throw new Exception("Please specify the project-specific BSP directory");

                    // Path.Combine returns the second argument as-is when it is rooted, so both
                    // absolute and project-relative entries resolve here.
                    var absDir = Path.Combine(_ProjectDirectory, ProjectSpecificBSPDirectory);
                    var bspXML = Path.Combine(absDir, "BSP.xml");
					if (!File.Exists(bspXML))
					{
                        // Declining leaves the directory without BSP.xml, and Complete still
                        // returns normally, so the dialog closes.
                        if(MessageDialogs.AskYesNo("Do you want to copy the default BSP instance to " + absDir + "?"))
							CopyBSPToCustomDirectory();
					}
					else if (_BSP != null)
					{
						var disp = LoadedBSP.LoadBSPObject(absDir);
						if (disp.PackageID != _BSP.BSP.PackageID)
							throw new Exception("The selected BSP is not compatible with the project (expected ID=" + _BSP.BSP.PackageID + ", found ID=" + disp.PackageID);
					}
				}
			}

			/// <summary>
			/// Fills the project-specific directory with a copy of the regular BSP. A non-empty
			/// target is deleted only after the user confirms, and declining aborts the whole copy.
			/// </summary>
			public void CopyBSPToCustomDirectory()
			{
                if (string.IsNullOrEmpty(ProjectSpecificBSPDirectory))
                    throw new Exception("Please specify the project-specific BSP directory");

                var absDir = Path.GetFullPath(Path.Combine(_ProjectDirectory, ProjectSpecificBSPDirectory));
				if (Directory.Exists(absDir))
				{
					if (Directory.GetFiles(absDir).Length != 0 || Directory.GetDirectories(absDir).Length != 0)
					{
                        if (!MessageDialogs.AskYesNo("Delete the previous contents of " + absDir + "?"))
							return;

						HostHelpers.RunWithProgress(() => PackageDownloader.DeleteDirectory(absDir), "VisualKernel", "Deleting " + absDir + "...", true, null);
					}
				}

				// Copies from the multi-version directory when one exists, otherwise from the
				// BSP's own directory, the same choice OpenBSPLocation makes.
				var regularDir = _BSP.MultiVersionContext?.Directory ?? _BSP.Directory;
				// Recreates the target after a deletion, or creates it when it never existed,
				// before copying into it.
				Directory.CreateDirectory(absDir);
				HostHelpers.RunWithProgress(() => FileHelper.CopyDirectory(regularDir, absDir, null), "VisualKernel", "Copying BSP...", true, null);
            }
        }

        /// <summary>
        /// Throws before the controller is attached when the Admin feature flag is off, so Run
        /// propagates that exception instead of showing the window.
        /// </summary>
        private BSPRelocationWindow(ControllerImpl controller)
        {
            InitializeComponent();
            if(!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
                throw new Exception("This feature requires a Custom edition or higher");

			AdvancedMessageBox.FixWindowParent(this);

			DataContext = Controller = controller;
        }

		/// <summary>
		/// relativePath is both the current setting going in and the chosen one coming out; it is
		/// overwritten only when the dialog returns true.
		/// </summary>
		public static bool Run(LoadedBSP bsp, string projectDirectory, ref string relativePath)
		{
			var wnd = new BSPRelocationWindow(new ControllerImpl(bsp, projectDirectory, relativePath));

			if (HostHelpers.ShowWindowDialog(wnd) != true)
				return false;

			relativePath = wnd.Controller.EffectiveRelativePath;
			return true;
		}

		private void OpenBSPLocation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Controller.OpenBSPLocation();
            }
            catch(Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }
        private void CopyBSP_Click(object sender, RoutedEventArgs e)
		{
            try
            {
                Controller.CopyBSPToCustomDirectory();
                MessageDialogs.ShowInfo("The BSP has been copied successfully.");
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
            }
        }
        private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
        {
            try
            {
                Controller.Complete();
            }
            catch (Exception ex)
            {
                MessageDialogs.HandleException(ex);
                // Cancelling the OK keeps the dialog open after a failed Complete so the user can
                // correct the input.
                e.Cancel = true;
            }
        }

		/// <summary>
		/// Going from text box to browse takes the parent of the path, and the other way appends
		/// BSP.xml. For example, C:\a\b becomes C:\a for browsing, and C:\a coming back becomes
		/// C:\a\BSP.xml.
		/// </summary>
		private void FileSelector_MapPath(object sender, MapPathEventArgs e)
		{
			if (e.Direction == PathMapDirection.TextBoxToBrowse)
				e.Path = Path.GetDirectoryName(e.Path);
			else
				e.Path = Path.Combine(e.Path, "BSP.xml");
		}
	}
}
