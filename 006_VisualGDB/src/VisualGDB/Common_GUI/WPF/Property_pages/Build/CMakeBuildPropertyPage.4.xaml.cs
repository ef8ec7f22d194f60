/*
 * Extends the CMake build property page's controller with the settings the page binds to:
 * per-configuration C++ flags, shared macros, include and library directories and flags, and
 * embedded output options. Each settings setter raises a settings-change notification and sets one
 * of three dirty flags (_CfgFlagsChanged, _CommonFlagsChanged, _EmbeddedSettingsChanged), which
 * records which group of settings was edited. The controller also serves as a build page host,
 * offering sysroot synchronization, sysroot-relative path mapping, a GCC flag editor and linker
 * script copying. The nested Stub provider builds the page and returns its controller after
 * updating it with the project context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;
using VelmeNex.WPF.FilesAndLists;
using static VisualGDB.Core.CMakeClient.CMakeFileAPIModel.Cache;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
    partial class CMakeBuildPropertyPage : UserControl
    {
        public partial class ControllerImpl : System.ComponentModel.INotifyPropertyChanged, IWpfHost, IPropertyPage, IBuildPropertyPageHost
        {
            public string CXXFLAGS
            {
                get { return _CXXFLAGS; }
                set
                {
                    // Only this setter compares values, so assigning an unchanged string raises no
                    // notification and leaves _CfgFlagsChanged untouched.
                    if (_CXXFLAGS != value)
                    {
                        _CXXFLAGS = value;
                        OnSettingsPropertyChanged();
                        _CfgFlagsChanged = true;
                    }
                }
            }

            /// <summary>
            /// The array is stored by reference and not compared, so assigning even the same array
            /// notifies again and marks the common flags as changed.
            /// </summary>
            public string[] CommonPreprocessorMacros
            {
                get
                {
                    return _CommonPreprocessorMacros;
                }
                set
                {
                    _CommonPreprocessorMacros = value;
                    OnSettingsPropertyChanged();
                    _CommonFlagsChanged = true;
                }
            }

            public string[] CommonIncludeDirectories
            {
                get
                {
                    return _CommonIncludeDirectories;
                }
                set
                {
                    _CommonIncludeDirectories = value;
                    OnSettingsPropertyChanged();
                    _CommonFlagsChanged = true;
                }
            }

            public string[] CommonLibraryDirectories
            {
                get
                {
                    return _CommonLibraryDirectories;
                }
                set
                {
                    _CommonLibraryDirectories = value;
                    OnSettingsPropertyChanged();
                    _CommonFlagsChanged = true;
                }
            }

            public string CommonCFLAGS
            {
                get
                {
                    return _CommonCFLAGS;
                }
                set
                {
                    _CommonCFLAGS = value;
                    OnSettingsPropertyChanged();
                    _CommonFlagsChanged = true;
                }
            }

            public string CommonCXXFLAGS
            {
                get
                {
                    return _CommonCXXFLAGS;
                }
                set
                {
                    _CommonCXXFLAGS = value;
                    OnSettingsPropertyChanged();
                    _CommonFlagsChanged = true;
                }
            }

            public string DefaultLinkerScript
            {
                get { return _DefaultLinkerScript; }
                // Unlike the other setters, this one raises a plain property change and sets no
                // dirty flag.
                set { _DefaultLinkerScript = value; OnPropertyChanged(); }
            }

            public bool GenerateBinFile
            {
                get { return _GenerateBinFile; }
                set
                {
                    _GenerateBinFile = value;
                    OnSettingsPropertyChanged();
                    _EmbeddedSettingsChanged = true;
                }
            }

            public bool GenerateHexFile
            {
                get { return _GenerateHexFile; }
                set
                {
                    _GenerateHexFile = value;
                    OnSettingsPropertyChanged();
                    _EmbeddedSettingsChanged = true;
                }
            }

            public bool PreprocessLinkerScript
            {
                get { return _PreprocessLinkerScript; }
                set
                {
                    _PreprocessLinkerScript = value;
                    OnSettingsPropertyChanged();
                    _EmbeddedSettingsChanged = true;
                }
            }

            //IBuildPropertyPageHost
            public System.Windows.Forms.Control Control => null;

            /// <summary>
            /// Null values count as empty strings, and Split(' ') keeps empty entries: CommonCFLAGS
            /// "-O2  --sysroot=x" with a null CommonCXXFLAGS yields "-O2", "", "--sysroot=x", "".
            /// </summary>
            public IEnumerable<string> AllCompilerAndLinkerFlagsRelatedToSysroot => ((CommonCFLAGS ?? "").Split(' ').Concat((CommonCXXFLAGS ?? "").Split(' ')));

            /// <summary>
            /// Null when there is no toolchain controller, no selected toolchain, or the selection
            /// is not a ManagedToolchain.
            /// </summary>
            public Backend.NewToolchainEngine.ManagedToolchain SelectedToolchain => ToolchainController?.SelectedToolchain as Backend.NewToolchainEngine.ManagedToolchain;

            public AutoSizeKind AutoSizeMode => AutoSizeKind.GrowOnly;

            public System.Windows.UIElement WPFControl { get; }

            /// <summary>
            /// Prefix that marks a path as relative to the CMake source directory.
            /// </summary>
            private static string RELATIVE_DIR_START = "${CMAKE_SOURCE_DIR}/";

            /// <summary>
            /// Throws when SelectedToolchain is null, that is, when no managed toolchain is
            /// selected; otherwise the context synchronizes the sysroot from the path computed for
            /// that toolchain.
            /// </summary>
            public void SynchronizeSysroot()
            {
                var toolchain = SelectedToolchain;
                if (toolchain == null)
                    throw new Exception("No toolchain selected");
                var sourcePath = SysrootSynchronizationWindow.ComputeSysrootPath(toolchain.ComputedToolchain, false, true);
                _Context.SynchronizeSysroot(sourcePath);
            }

            /// <summary>
            /// Opens the GCC flag dialog seeded with the edited text; e.Text changes only when the
            /// dialog returns OK, so cancelling keeps the old value, and the using block disposes
            /// the dialog either way.
            /// </summary>
            internal void EditCFLAGSValue(BasicListEditor.EditListEventArgs e)
            {
                using (var dlg = new GccPropertyListDialog())
                {
                    
                    dlg.AvailableForStandardGCCFlags = ProvideGCCPropertyList();
                    dlg.CustomPropertyValue = e.Text;
                    if (dlg.ShowDialogSafeCentered() == System.Windows.Forms.DialogResult.OK)
                        e.Text = dlg.CustomPropertyValue;
                }
            }

            public void MapPath(MapPathEventArgs e)
            {
                // When browsing into the text box, the chosen path is normalized and made relative
                // to the sysroot; in the other direction the text box value is appended to the
                // sysroot to form the full path.
                if (e.Direction == PathMapDirection.BrowseToTextBox)
                    e.Path = PathUtils.ProcessRelativePath(_Context.SysrootPath, PathUtils.NormalizePath(e.Path), false);
                else
                    e.Path = PathUtils.AppendPath(_Context.SysrootPath, e.Path);
            }


            public void CopyLinkerScript()
            {
                try
                {
                    // Copies the default linker script into the target folder under the
                    // LinkerScript name.
                    BSPEngine.ConfigurationRefresher.CopyFileToTargetFolder(_Context, LinkerScript, DefaultLinkerScript);
                }
                catch (Exception ex)
                {
                    // Failures are shown to the user here and not passed on to the caller.
                    MessageDialogs.HandleException(ex);
                }
            }
        }

        /// <summary>
        /// Property page provider for the CMake build settings; SortOrder places it among the other
        /// pages.
        /// </summary>
        internal class Stub : TypedCast.PathMappingValidatorBase, IPropertyPageProvider2
        {
            //IPropertyPageProvider2
            public int SortOrder => 0x200000;
            public System.Drawing.Image Icon => VisualGDB.Properties.Resources.cmake32;
            public string Title => "CMake Build Settings";

            public IPropertyPage CreatePropertyPage(ProjectContext3 newProjectContext, ComponentPair ctx2)
            {
                // Each call builds a new WPF page, gives its controller the new context and
                // returns that controller as the IPropertyPage.
                var wpf = new CMakeBuildPropertyPage();
                wpf.Controller.TryUpdateProjectContext(newProjectContext, ctx2);
                return wpf.Controller;
            }
        }
    }
}
