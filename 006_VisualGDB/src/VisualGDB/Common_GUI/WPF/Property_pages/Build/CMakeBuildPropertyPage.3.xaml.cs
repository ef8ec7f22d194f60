/*
 * Loads build settings into the bindable properties of a property-page controller.
 * UpdateToolchainList asks the project context to download toolchains and chooses which toolchain
 * is selected. LoadConfigSettings splits the CFLAGS and CXXFLAGS strings and moves `-D` macros
 * found in both into PreprocessorMacros. LoadTargetSettings splits the link-library constraints
 * into directories, library names and other linker inputs. Each property setter raises a change
 * notification, and computed properties derive their value from BuildSubsystem.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend;
using VisualGDB.Backend.NewToolchainEngine;

#endregion

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
    /// <summary>
    /// Interaction logic for CMakeBuildPropertyPage.xaml
    /// </summary>
    partial class CMakeBuildPropertyPage : UserControl
    {
        public partial class ControllerImpl : INotifyPropertyChanged, IWpfHost, IPropertyPage, IBuildPropertyPageHost
        {
            /// <summary>
            /// Toolchain editing is enabled only when IsESPIDFProject is false and a context
            /// exists. A pending toolchain choice is applied first; otherwise a selection left over
            /// from the download is cleared when the context has no Toolchain2.
            /// </summary>
            void UpdateToolchainList(CMakeToolchainSettings pendingChanges)
            {
                if (!IsESPIDFProject && _Context != null)
                {
                    try
                    {
                        // This is set to true before the download so that a
                        // ProjectOperationException from any step below can turn it back to false
                        // in the catch block.
                        CanEditToolchain = true;

                        ProjectContext3.IToolchainRegistrar request = new ProjectContext3.IToolchainRegistrar();
                        _Context.DownloadToolchains(request);
                        ToolchainController = request.ResultController;

                        // Unsaved pending changes take precedence over whatever the downloaded
                        // controller selected.
                        if (pendingChanges != null && pendingChanges.Toolchain != null)
                        {
                            if (ToolchainController != null)
                                ToolchainController.SelectedToolchain = pendingChanges.Toolchain;
                        }
                        else if (ToolchainController?.SelectedToolchain != null)
                        {
                            // This branch runs only when nothing is pending and a selection
                            // exists, so the controller never shows a toolchain the context itself
                            // lacks.
                            if (_Context.Toolchain2 == null)
                                ToolchainController.SelectedToolchain = null;
                        }
                    }
                    catch (ProjectOperationException)
                    {
                        CanEditToolchain = false;
                    }
                }
                else
                    CanEditToolchain = false;
            }
            /// <summary>
            /// Splitting on single spaces keeps empty entries for doubled spaces, and joining with
            /// single spaces restores them. For example, CFLAGS "-O2 -DX" and CXXFLAGS "-DX
            /// -std=c++11" yield macros ["X"], CFLAGS "-O2" and CXXFLAGS "-std=c++11".
            /// </summary>
            void LoadConfigSettings(BuildFlagTypes.CMakeArgumentList cfgSettings)
            {
                List<string> cflags = new List<string>();
                List<string> cxxflags = new List<string>();

                if (cfgSettings.CFLAGS != null)
                    cflags.AddRange(cfgSettings.CFLAGS.Split(' '));
                if (cfgSettings.CXXFLAGS != null)
                    cxxflags.AddRange(cfgSettings.CXXFLAGS.Split(' '));

                List<string> macros;
                // Both lists are changed in place, so the joins below see the flags with the
                // shared macros removed.
                ExtractAndRemoveMacrosFromFlags(cflags, cxxflags, out macros);
                this.PreprocessorMacros = macros.ToArray();

                CFLAGS = string.Join(" ", cflags.ToArray());
                CXXFLAGS = string.Join(" ", cxxflags.ToArray());
            }
            void LoadTargetSettings(BuildFlagTypes.CMakeOptions targetSettings)
            {
                List<string> libraryDirs, libraryNames, linkerInputs;
                Makefile.SplitLibraryFlags(targetSettings.TargetLinkLibrariesConstraints, out libraryDirs, out libraryNames, out linkerInputs);

                // Removes one leading RELATIVE_DIR_START prefix from each directory that starts
                // with it; all other entries keep their text unchanged.
                for (int i = 0; i < libraryDirs.Count; i++)
                    if (libraryDirs[i].StartsWith(RELATIVE_DIR_START))
                        libraryDirs[i] = libraryDirs[i].Substring(RELATIVE_DIR_START.Length);

                LibraryDirectories = libraryDirs.ToArray();
                LibraryNames = libraryNames.ToArray();
                AdditionalLinkerInputs = linkerInputs.ToArray();
            }
            /// <summary>
            /// A macro is extracted only when the exact same token appears in both lists. For
            /// example, "-DA=1" in CFLAGS and "-DA=2" in CXXFLAGS differ, so both stay in their
            /// flag strings. A macro that appears in only one list also stays where it is.
            /// </summary>
            public void ExtractAndRemoveMacrosFromFlags(List<string> cfgCflags, List<string> cfgCxxflags, out List<string> macros)
            {
                macros = new List<string>();
                
                // The key is the full token and the value becomes true once the token is also seen
                // in the C++ flags. Using a dictionary collapses duplicate tokens into one entry,
                // so each macro is added only once.
                Dictionary<string, bool> allMacros = new Dictionary<string,bool>();

                foreach (var item in CollectionUtilities.Concat<string>(cfgCflags))
                    if (item.StartsWith("-D"))
                        allMacros[item] = false;

                foreach (var item in CollectionUtilities.Concat<string>(cfgCxxflags))
                    if (item.StartsWith("-D") && allMacros.ContainsKey(item))
                        allMacros[item] = true;

                foreach (var item in allMacros)
                {
                    if (item.Value)
                    {
                        // List.Remove deletes only the first matching entry, so a second copy of
                        // the same token in one list stays in the flags. Removing from the lists
                        // is allowed here because only the dictionary is being enumerated.
                        cfgCflags.Remove(item.Key);
                        cfgCxxflags.Remove(item.Key);
                        // Substring(2) drops the "-D" prefix, so "-DDEBUG=1" becomes "DEBUG=1".
                        macros.Add(item.Key.Substring(2));
                    }
                }
            }
            public bool IsAdvancedCMakeProject
            {
                get { return _IsAdvancedCMakeProject; }
                set
                {
                    _IsAdvancedCMakeProject = value;
                    OnPropertyChanged("IsAdvancedCMakeProject");
                }
            }
            public bool IsAdvancedEmbeddedProject
            {
                get { return _IsAdvancedEmbeddedProject; }
                set
                {
                    _IsAdvancedEmbeddedProject = value;
                    OnPropertyChanged("IsAdvancedEmbeddedProject");
                }
            }
            public bool HasStartupTarget
            {
                get { return _HasStartupTarget; }
                private set
                {
                    _HasStartupTarget = value;
                    OnPropertyChanged("HasStartupTarget");
                }
            }
            public char ModulePathSeparator
            {
                get { return _ModulePathSeparator; }
                set
                {
                    _ModulePathSeparator = value;
                    OnPropertyChanged("ModulePathSeparator");
                }
            }
            public string PersistenceKeyBase
            {
                get { return _PersistenceKeyBase; }
                set
                {
                    _PersistenceKeyBase = value;
                    OnPropertyChanged("PersistenceKeyBase");
                }
            }
            public bool CanEditToolchain
            {
                get { return _CanEditToolchain; }
                set { _CanEditToolchain = value; OnPropertyChanged("CanEditToolchain"); }
            }
            public bool CanSynchronizeSysroot
            {
                get { return _CanSynchronizeSysroot; }
                set { _CanSynchronizeSysroot = value; OnPropertyChanged("CanSynchronizeSysroot"); }
            }
            public bool AllowChangingRemoteHost
            {
                get { return _AllowChangingRemoteHost; }
                set { _AllowChangingRemoteHost = value; OnPropertyChanged("AllowChangingRemoteHost"); }
            }
            /// <summary>
            /// This property and the next two notify through OnSettingsPropertyChanged instead of
            /// OnPropertyChanged, which the properties above use.
            /// </summary>
            public CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode HeaderSearchMode
            {
                get { return _HeaderSearchMode; }
                set { _HeaderSearchMode = value; OnSettingsPropertyChanged("HeaderSearchMode"); }
            }
            public string CustomTargetDefinitionDirectory
            {
                get { return _CustomTargetDefinitionDirectory; }
                set { _CustomTargetDefinitionDirectory = value; OnSettingsPropertyChanged("CustomTargetDefinitionDirectory"); }
            }
            public string HeaderFileExtensions
            {
                get { return _HeaderFileExtensions; }
                set { _HeaderFileExtensions = value; OnSettingsPropertyChanged("HeaderFileExtensions"); }
            }
            /// <summary>
            /// The generator choice is shown only for KnownBuildSubsystem.Other. This property has
            /// no setter, so no change notification is raised from here.
            /// </summary>
            public Visibility GeneratorVisibility
            {
                get
                {
                    if (BuildSubsystem == KnownBuildSubsystem.Other)
                        return Visibility.Visible;
                    else return Visibility.Collapsed;
                }
            }
            /// <summary>
            /// Any subsystem other than Ninja gets the Make label.
            /// </summary>
            public string MakeCommandTitle
            {
                get
                {
                    if (BuildSubsystem == KnownBuildSubsystem.Ninja)
                        return "Ninja command:";
                    else return "Make command:";
                }
            }
        }
    }
}
