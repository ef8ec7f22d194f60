/*
 * Edits a framework's ID, display name, include directories and preprocessor macros in a modal
 * dialog and writes them back onto the framework only when the user confirms. ControllerImpl
 * copies the framework's values when it is constructed, so cancelling leaves the framework
 * untouched. Run also installs a PathTransformer in the window's resources. It shows browsed paths
 * under baseDir as $$SYS:FRAMEWORK_ROOT$$-relative text and expands that prefix back to baseDir in
 * the other direction.
 */
using BSPEngine;
using VelmeNex.WPF.Basics;
using VelmeNex.WPF.FilesAndLists;
using VisualGDB.GUI.WPF;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF.Embedded.Classic
{
	partial class CustomizeStandaloneFrameworkWindow
	{
		private CustomizeStandaloneFrameworkWindow(EmbeddedFramework framework, string baseDir)
		{
			Controller = new ControllerImpl(framework, baseDir);
			InitializeComponent();
			AdvancedMessageBox.FixWindowParent(this);
		}

		public ControllerImpl Controller { get; }

		private void OKCancelBar_OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
		}

		public static bool Run(EmbeddedFramework framework, string baseDir)
		{
			var wnd = new CustomizeStandaloneFrameworkWindow(framework, baseDir);
			// Registered under the default path-transformer key, so path fields in this window
			// that use the default transformer go through MapPath.
			wnd.Resources[ModelTransformerKeys.DefaultPathTransformer] = new PathTransformer(baseDir);
			if (HostHelpers.ShowWindowDialog(wnd) != true)
				return false;

			framework.ID = wnd.Controller.FrameworkID;
			// ClassID is cleared on every confirmed edit; the dialog has no field for it.
			framework.ClassID = null;
			framework.UserFriendlyName = wnd.Controller.FrameworkName;
			framework.AdditionalIncludeDirs = wnd.Controller.IncludeDirectories;
			framework.AdditionalPreprocessorMacros = wnd.Controller.PreprocessorMacros;
			return true;
		}

		public class ControllerImpl : NotifyPropertyChangedImpl
		{
			public string FrameworkName { get => _FrameworkName; set { _FrameworkName = value; OnPropertyChanged(nameof(FrameworkName)); } }
			string _FrameworkName;
			public string FrameworkID { get => _FrameworkID; set { _FrameworkID = value; OnPropertyChanged(nameof(FrameworkID)); } }
			string _FrameworkID;
			public string[] PreprocessorMacros { get => _PreprocessorMacros; set { _PreprocessorMacros = value; OnPropertyChanged(nameof(PreprocessorMacros)); } }
			string[] _PreprocessorMacros;
			public string[] IncludeDirectories { get => _IncludeDirectories; set { _IncludeDirectories = value; OnPropertyChanged(nameof(IncludeDirectories)); } }
			string[] _IncludeDirectories;

			public ControllerImpl(EmbeddedFramework framework, string baseDir)
			{
				FrameworkID = framework.ID;
				FrameworkName = framework.UserFriendlyName;
				IncludeDirectories = framework.AdditionalIncludeDirs;
				PreprocessorMacros = framework.AdditionalPreprocessorMacros;
			}
		}

		class PathTransformer : IPathTransformer
		{
			string _BaseDir;

			public PathTransformer(string baseDir)
			{
				_BaseDir = baseDir;
			}

			/// <summary>
			/// In the BrowseToTextBox direction, a path that resolves inside _BaseDir, such as a
			/// relative result of inc\a, becomes "$$SYS:FRAMEWORK_ROOT$$/inc/a". Paths that stay
			/// absolute or start with ".." are left unchanged. In the other direction the prefix is
			/// replaced with _BaseDir and slashes become backslashes. A null path stays null
			/// because ?. short-circuits the whole chain.
			/// </summary>
			public void MapPath(MapPathEventArgs args)
			{
				if (args.Direction == PathMapDirection.BrowseToTextBox)
				{
					string relPath = PathUtils.GetRelativePath(_BaseDir, args.Path, false);
					if (!PathUtils.IsAbsolutePath(relPath) && !relPath.StartsWith(".."))
					{
						args.Path = "$$SYS:FRAMEWORK_ROOT$$/" + relPath.Replace('\\', '/');
						return;
					}
				}
				else
					args.Path = args.Path?.Replace("$$SYS:FRAMEWORK_ROOT$$", _BaseDir).Replace('/', '\\');
			}

			public void RebasePath(RebasePathEventArgs args)
			{
			}
		}
	}
}
