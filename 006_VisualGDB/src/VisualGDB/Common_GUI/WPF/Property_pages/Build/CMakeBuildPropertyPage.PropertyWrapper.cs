/*
 * Copies a stored CMake build configuration and any pending toolchain change into the property
 * page's bindable properties. The method runs with an import flag raised and always clears that
 * flag and the change-tracking flags in its finally block. Common CMake options are copied first.
 * Project-mode options are copied only when present. Embedded-only values are read last from the
 * startup target's BSP configuration and the CMake cache. Early returns skip the later sections,
 * so properties in those sections keep whatever values they held before the call.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using static VisualGDB.Backend.Subsystems.CMakeSpecificIDEInfo;
using VisualGDB.Backend.Subsystems.Build.CMake;
using ZalmeZa.Commands;
using MeldeTia.Tools;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
    internal partial class CMakeBuildPropertyPage : UserControl
    {
        public partial class ControllerImpl : INotifyPropertyChanged, IWpfHost, IPropertyPage, IBuildPropertyPageHost
        {
            public void ImportSettings(object settingsObject, object pendingChanges)
            {
                try
                {
                    // Held true for the whole import, including early returns and exceptions,
                    // because only the finally block lowers it again.
                    _SettingsImportInProgress = true;

                    // If the object does not cast to CMake settings, nothing is copied, but the
                    // finally block still resets the flags.
                    var settings = TypedCast.Cast<CMakeBuildSubsystemSettings>(settingsObject);
                    if (settings == null)
                        return;

                    // The pending change is passed only when it is toolchain settings; any other
                    // object arrives as null.
                    UpdateToolchainList(pendingChanges as CMakeToolchainSettings);
                    MakeCommand = settings.MakeCommandTemplate;
                    CMakeCommand = settings.CMakeCommand;
                    CleanMode = settings.CMakeCleanMode;

                    // A null or empty path turns the option off without touching the previously
                    // shown ExistingToolchainFile.
                    if (string.IsNullOrEmpty(settings.ExistingToolchainFile))
                        UseExistingToolchainFile = false;
                    else
                    {
                        UseExistingToolchainFile = true;
                        ExistingToolchainFile = settings.ExistingToolchainFile;
                    }
                    AllowChangingRemoteHost = _Context.AllowMultipleConfigurations;
                    // This step must follow the assignments above, because it rewrites the host in
                    // the commands already copied into MakeCommand and CMakeCommand so they refer
                    // to the build machine shortcut.
                    if(!_Context.AllowMultipleConfigurations)
                    {
                        MakeCommand = CommandLineAction.ReplaceHost(MakeCommand, RemoteHostSettings.BuildMachineShortcut);
                        CMakeCommand = CommandLineAction.ReplaceHost(CMakeCommand, RemoteHostSettings.BuildMachineShortcut);
                    }

                    BinaryDirectory = settings.BinaryDirectory;
                    CMakeListsDirectory = settings.RelativeSourceDirectory;
                    UpdateCMakeLists = settings.UpdateSourcesInCMakeFile;
                    DumpCompilerCommandLines = settings.ExportCompileCommands;
                    UseCCache = settings.UseCCache;
                    ExtraModuleDirs = settings.ExtraModuleDirectories;
                    ExtraPrefixDirs = settings.ExtraPrefixDirectories;
                    ExtraConfigurationVariables = settings.ExtraConfigurationVariables;

                    InstallationPrefix.EffectiveValue = settings.PrefixOnBuildMachine;
                    DeploymentPrefix.EffectiveValue = settings.OptionalDeploymentPrefix;
                    DeployAsRoot = settings.DeployAsRoot;
                    SystemType.EffectiveValue = settings.CMakeSystemName;

                    BuildSubsystem = settings.DetermineBuildSystem();
                    // The custom generator type is copied only for unrecognised build systems;
                    // otherwise CustomGeneratorType keeps its earlier value.
                    if (BuildSubsystem == KnownBuildSubsystem.Other)
                        CustomGeneratorType = settings.CMakeMakefileType;

                    if (string.IsNullOrEmpty(settings.ExplicitDebugTarget))
                        DebugCustomProgram = false;
                    else
                    {
                        DebugCustomProgram = true;
                        DebuggedProgram = settings.ExplicitDebugTarget;
                    }
                    
                    // When ProjectModeSettings is null, every property in this block keeps its
                    // previous value.
                    if (settings.ProjectModeSettings != null)
                    {
                        SmartOutOfDateCheck = settings.ProjectModeSettings.EnableFastUpToDateCheck;
                        HeaderSearchMode = settings.ProjectModeSettings.DefaultHeaderDiscoveryMode;
                        // A null extension list falls back to the default set. An empty list joins
                        // to an empty string, and a list such as ".h" and ".hh" becomes ".h;.hh".
                        if (settings.ProjectModeSettings.HeaderExtensions == null)
                            HeaderFileExtensions = ".h;.hpp;.hxx;.inc";
                        else
                            HeaderFileExtensions = string.Join(";", settings.ProjectModeSettings.HeaderExtensions);
                        CustomTargetDefinitionDirectory = settings.ProjectModeSettings.CustomTargetDefinitionDirectory;
                    }

                    // Returning here ends the import before _EmbeddedSettingsChanged is reset;
                    // only the finally-block flags are cleared.
                    if (!IsAdvancedEmbeddedProject)
                        return;

                    //advanced mode settings    

                    var xpr = _Project as EmbeddedCMakeProject;
                    if (xpr == null)
                        return;

                    var cmakeExtension = _Context?.BuildInfo?.CMakeInfo?.Extension;
                    // CanUseCCache is assigned only on this path, so ordinary projects leave it
                    // unchanged. Embedded projects whose extension has a different type lose it,
                    // and no BSP values are read for them.
                    if(!(cmakeExtension  is EmbeddedCMakeExtension embeddedExtension))
                    {
                        CanUseCCache = false;
                        return;
                    }
                    else
                        CanUseCCache = true;
                                        
                    // Failures while reading the BSP configuration are shown to the user and
                    // swallowed, so the import still completes.
                    try
                    {
                        var startupTarget = xpr.GetStartupTarget(false);

                        if (startupTarget == null)
                            HasStartupTarget = false;
                        else
                        {
                            HasStartupTarget = true;

                            var scriptInstantiator = xpr.Model.GetBspConfig(startupTarget);
                            // Each value is fetched by key from the startup target's BSP
                            // configuration. An empty linker script is turned into null.
                            LinkerScript.EffectiveValue = ConfigValueParser.ParseBSPVariable(scriptInstantiator.GetMandatoryValue("ld.script", true)).NullIfEmpty();
                            PreprocessLinkerScript = ConfigValueParser.ParseBSPBool(scriptInstantiator.GetMandatoryValue("ld.script.preprocess", true));
                            GenerateBinFile = ConfigValueParser.ParseBSPBool(scriptInstantiator.GetMandatoryValue("target.output.bin", true));
                            GenerateHexFile = ConfigValueParser.ParseBSPBool(scriptInstantiator.GetMandatoryValue("target.output.hex", true));
                            // The default script comes from the CMake cache entry whose name is
                            // the BSP name plus "_LINKER_SCRIPT"; for a BSP named "X", the entry
                            // name is "X_LINKER_SCRIPT".
                            DefaultLinkerScript = xpr.CMakeProcessor?.Cache?.entries?.FirstOrDefault(e => e.name == embeddedExtension.BSPReference.Name + "_LINKER_SCRIPT").value?.NullIfEmpty();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageDialogs.HandleException(ex);
                    }

                    // This line is reached only by completing the embedded section, even if
                    // reading the BSP values above failed.
                    _EmbeddedSettingsChanged = false;
                }
                finally
                {
                    _SettingsImportInProgress = false;
                    // Runs after every exit path, so a fresh import never reports toolchain or
                    // flag edits as pending.
                    _ToolchainChanged = _CommonFlagsChanged = _CfgFlagsChanged = _TargetFlagsChanged = false;
                }

            }
        }
    }
}
