/*
 * Shows a dialog for moving an installed BSP to a custom directory or back to its default install
 * path. The controller compares the BSP's current location with the default path from the BSP
 * manager. Equal paths leave the custom-directory value empty; otherwise it shows the current
 * location. On OK, Complete resolves the chosen target and asks BspLocationManager to relocate
 * only when the target differs from the current location. BSPRelocationWindow's controller derives
 * from this one and reuses that logic.
 */
using BSPEngine;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using VelmeNex.WPF.Basics;
using VisualGDB.GUI.WPF;

namespace VisualGDB.Common_GUI.WPF.Embedded
{
    partial class SimpleBSPRelocationWindow
    {

        public readonly ControllerImpl Controller;

        public class ControllerImpl : NotifyPropertyChangedImpl
        {
            /// <summary>
            /// May be null; the constructor and Complete then do nothing.
            /// </summary>
            protected readonly LoadedBSP _BSP;
            public string BSPName { get; protected set; }
            public GatedTextValue CustomBSPDirectory { get; } = new GatedTextValue(null);

            public ControllerImpl(LoadedBSP bsp)
            {
                _BSP = bsp;
                if (_BSP != null)
                {
                    BSPName = bsp.BSP.PackageDescription;

                    // The multi-version directory, when present, is the real location. The
                    // comparison ignores case, so C:\BSP and c:\bsp count as the same path.
                    var actualDir = Path.GetFullPath(bsp.MultiVersionContext?.Directory ?? bsp.Directory);
                    var customDir = HostHelpers.BspManager.GetBspInstallPath(bsp, true);
                    if (StringComparer.InvariantCultureIgnoreCase.Compare(customDir,actualDir) == 0)
                        CustomBSPDirectory.EffectiveValue = null;
                    else
                        CustomBSPDirectory.EffectiveValue = actualDir;
                }
            }

            public void OpenBSPLocation()
            {
                var folder = _BSP.MultiVersionContext?.Directory ?? _BSP.Directory;
                if (Directory.Exists(folder))
                {
                    Process.Start(folder);
                }
            }

            public virtual void Complete()
            {
                if (_BSP == null)
                    return;


                // A checked box with empty text is rejected. An unchecked box gives a null newDir,
                // which stands for the default install path.
                if (CustomBSPDirectory.IsChecked && string.IsNullOrEmpty(CustomBSPDirectory.Text))
                    throw new Exception("Please specify the new directory");
                string newDir = CustomBSPDirectory.EffectiveValue;
                if (!string.IsNullOrEmpty(newDir))
                    newDir = Path.GetFullPath(newDir);

                var actualDir = Path.GetFullPath(_BSP.MultiVersionContext?.Directory ?? _BSP.Directory);
                // Example: an unchecked box for a BSP already at the default path compares equal,
                // so nothing moves. ChangeLocation receives null when the BSP returns to the
                // default path.
                var targetDir = newDir ?? HostHelpers.BspManager.GetBspInstallPath(_BSP, true);
                if (StringComparer.InvariantCultureIgnoreCase.Compare(targetDir, actualDir) != 0)
                    BspLocationManager.ChangeLocation(_BSP, newDir);
            }
        }

        private SimpleBSPRelocationWindow(ControllerImpl controller)
        {
            InitializeComponent();
            if(!FeatureGate.IsFeatureEnabled(FeatureGate.FeatureFlag.Admin, false))
                throw new Exception("This feature requires a Custom edition or higher");

            AdvancedMessageBox.FixWindowParent(this);

            DataContext = Controller = controller;
        }

		/// <summary>
		/// Returns true on OK; the relocation has already happened in Complete before the dialog
		/// closed.
		/// </summary>
		public static bool Run(LoadedBSP bsp)
		{
			var ctl = new ControllerImpl(bsp);
			var wnd = new SimpleBSPRelocationWindow(ctl);
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				return false;

			return true;
		}

		private void OpenBSPLocation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Controller.OpenBSPLocation();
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
                // Keeps the dialog open when Complete throws, so the user can fix the directory.
                e.Cancel = true;
            }
        }
    }
}
