/*
 * Loads a project context into the CMake build property page's controller. It stores the context,
 * registers remote file-system accessors and sets the project-kind flags. For CMake projects
 * without build-info CMake data, it fills the target list, target and configuration settings, and
 * common macros, include paths, library paths and compiler flags from the resolved build
 * parameters. It then picks a path mapper and passes the resources back through the context.
 * Loading runs with the import-in-progress flag set, and the four change flags are cleared in a
 * finally block whether loading succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Build.CMake;
namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
    internal partial class CMakeBuildPropertyPage : UserControl
    {
        public partial class ControllerImpl : INotifyPropertyChanged, IWpfHost, IPropertyPage, IBuildPropertyPageHost
        {
            /// <summary>
            /// Returns false when ctx is null or its subsystem is not a CMakeBuildSubsystem2, and
            /// true once loading finishes.
            /// </summary>
            public bool TryUpdateProjectContext(ProjectContext3 ctx, ComponentPair ctx2)
            {
                _Context = ctx;
                // These notifications fire before the null check, so bound views re-read both
                // properties even when the method returns false.
                OnPropertyChanged("IsRemoteBuild");
                OnPropertyChanged("SmartOutOfDateWarning");
                if (ctx == null)
                {
                    return false;
                }
                _Tool = ctx.Subsystem as CMakeBuildSubsystem2;
                if (_Tool == null)
                {
                    return false;
                }
                RemoteFSAccessor.RegisterFSAccessor(_Resources, _Context.DefaultRemoteHost, null);
                RemoteFSAccessor.RegisterFSAccessor(_Resources, _Context.EffectiveHostSettings, "DeploymentMachine");
                // A valid primary host gives ':' as the separator, and any other case gives ';'.
                ModulePathSeparator = ((!ctx.HasValidPrimaryHost) ? ';' : ':');
                CMakeBuildSubsystem.CMakeFileInfo target = null;
                // Contexts with CMake build info skip ResolveBuildParameters, leaving target null;
                // the target-loading block below is skipped for them as well.
                IsAdvancedCMakeProject = ctx.BuildInfo?.CMakeInfo != null;
                if (!IsAdvancedCMakeProject)
                {
                    target = _Tool.ResolveBuildParameters();
                }
                // This flag is true only for advanced CMake projects whose embedded subsystem has
                // a profile.
                IsAdvancedEmbeddedProject = IsAdvancedCMakeProject && ctx.TryGetGlobalData<EmbeddedProjectSubsystem>(false)?.Profile != null;
                PersistenceKeyBase = ctx?.ProjectSettings2?.SavedFileName;
                IsAndroidProject = ctx?.TryGetGlobalData<AndroidProjectSubsystem>(false) != null;
                IsESPIDFProject = ctx?.TryGetGlobalData<EspIdfProjectSubsystem>(false) != null;
                IsCrossCompiled = ctx?.HasValidSecondaryHost ?? false;
                _Project = ctx2.First?.GetReport() as ProjectBase;
                try
                {
                    CMakeToolchainSettings config = ctx?.PendingSettings?.Payload as CMakeToolchainSettings;
                    _SettingsImportInProgress = true;
                    if (!IsAdvancedCMakeProject)
                    {
                        List<string> list = new List<string>();
                        int num = -1;
                        string text;
                        // A pending settings payload with a revision overrides the saved main
                        // target as the name to select.
                        if (config != null && config.OptionalRevision.HasValue)
                        {
                            text = config.SettingsFile;
                        }
                        else
                        {
                            text = _Tool.BuildSettings.MainCMakeTarget;
                        }
                        string[] array = target.Lines.EnsureNotNull().ToArray();
                        // num ends as the index of the last matching line, so lines "a", "b", "a"
                        // with text "a" give num 2.
                        foreach (string item in array)
                        {
                            list.Add(item);
                            if (item == text)
                            {
                                num = list.Count - 1;
                            }
                        }
                        // When no line matches, the auto-target text is appended and selected, so
                        // SelectedTarget is always an entry of AllTargets.
                        if (num == -1)
                        {
                            list.Add(AutoTargetWrapperText);
                            num = list.Count - 1;
                        }
                        AllTargets = list.ToArray();
                        SelectedTarget = list[num];
                        LoadTargetSettings(target.Options);
                        LoadConfigSettings(target.Arguments);
                        CommonPreprocessorMacros = target.Command.PreprocessorMacros;
                        string[] cxx_FLAGS = target.Command.IncludeDirectories;
                        string[] includeDirectories;
                        if (cxx_FLAGS == null)
                        {
                            includeDirectories = null;
                        }
                        else
                        {
                            IEnumerable<string> obj = from x in cxx_FLAGS
                                                      select CMakeBuildSubsystem2.NormalizeSysroot(x);
                            // Each include directory passes through NormalizeSysroot, while a null
                            // array stays null.
                            includeDirectories = ((obj != null) ? obj.ToArray() : null);
                        }
                        CommonIncludeDirectories = includeDirectories;
                        // Linker flags are split on spaces with empty entries dropped, and a null
                        // or empty string gives an empty array.
                        string[] array2 = (!string.IsNullOrEmpty(target.Command.LinkerFlags)) ? target.Command.LinkerFlags.Split(new char[1]
                        {
                        ' '
                        }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        for (int j = 0; j < array2.Length; j++)
                        {
                            // Only entries starting with RELATIVE_DIR_START lose that prefix; all
                            // other flags are kept unchanged.
                            if (array2[j].StartsWith(RELATIVE_DIR_START))
                            {
                                array2[j] = array2[j].Substring(RELATIVE_DIR_START.Length);
                            }
                        }
                        CommonLibraryDirectories = array2;
                        CommonCFLAGS = target.Command.CFlags;
                        CommonCXXFLAGS = target.Command.CXXFlags;
                        // A pending build type takes precedence over the saved configuration type.
                        ConfigurationType = (config?.BuildType ?? _Tool.BuildSettings.ConfigurationType);
                    }
                    // Sysroot synchronization is offered only for Linux toolchains without a valid
                    // primary host.
                    CanSynchronizeSysroot = (_Context.ToolchainKind == BSPEngine.ToolchainType.Linux && !_Context.HasValidPrimaryHost);
                    // A path mapper is built only when there is no valid primary host; otherwise
                    // paths are passed on unmapped.
                    if (_Context.HasValidPrimaryHost)
                    {
                        _PathSimplifier = null;
                    }
                    else
                    {
                        _PathSimplifier = new PathMapper(_Context.ExecutablePath, _Context.ToolchainKind == BSPEngine.ToolchainType.Linux, this);
                    }
                    ctx?.UpdateResources(_Resources, _PathSimplifier, false);
                    return true;
                }
                finally
                {
                    // The flags are reset here so that both the early return and an exception
                    // leave the page in the same state.
                    _SettingsImportInProgress = false;
                    _ToolchainChanged = (_CommonFlagsChanged = (_CfgFlagsChanged = (_TargetFlagsChanged = false)));
                }
            }
        }
    }
}
