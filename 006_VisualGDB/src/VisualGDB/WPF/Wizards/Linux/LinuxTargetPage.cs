/*
 * Configures the Linux target wizard page from a project type and an optional user project
 * template, storing toolchain, language, MSBuild and Ninja choices for later use. Without a
 * template it applies the language standard to the default tool flags and returns. With template
 * project settings, the build host's validity decides between a remote Linux build and a Windows
 * cross build, and the matching toolchain, deployment host and directory are preselected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.WPF.Wizards.Windows;

namespace VisualGDB.WPF.Wizards.Linux
{
    /// <summary>
    /// Interaction logic for LinuxTargetPage.xaml
    /// </summary>
    internal partial class LinuxTargetPage : UserControl
    {
        public partial class ControllerImpl : WPFWizardPageController
        {
            public void ApplyProjectType(Wizard.Linux.LinuxProjectType type, Linux_Packages.TestableLinuxPackage[] requiredPackages,
                                         IToolchainValidator projectHelper, string projectDir, 
                                        Wizard.Windows.CLanguageStandard languageStd, Backend.LinuxUserProjectTemplate template, bool useMSBuild, bool useNinja)
            {
                // Re-enabled on every call, before any template check can return early.
                BuildOnWindowsEnabled = true;
                _ProjectHelper = projectHelper;
                _ProjectDir = projectDir;
                _LanguageStd = languageStd;
                _UseMSBuild = useMSBuild;
                _UseNinja = useNinja;

                // With no helper passed, ShowBuildSettingsLink keeps whatever value it had before.
                if(_ProjectHelper != null)
                {
                    if (_ProjectHelper.Name != null)
                    {
                        ShowBuildSettingsLink = true;
                        BuildSettingsConfigText = _ProjectHelper.Name;
                    }
                    else
                        ShowBuildSettingsLink = false;
                }

                _RequiredPackages = requiredPackages;
                // The cached test result is discarded because the required packages and helper may
                // have changed.
                _ToolchainTestResult = null;

                // Falls back to ToolFlags.Default when there is no template or no build settings
                // in it.
                _ToolFlags = (template?.BuildSettings?.Flags ?? BSPEngine.ToolFlags.Default).Merge(null);

                // A template's flags are used as they are; the language standard only applies when
                // there is no template.
                if (template == null)
                    _LanguageStd?.Apply(ref _ToolFlags);

                if (template?.ProjectSettings == null)
                    return;

                if (ZalmeZa.Commands.RemoteHostSettings.IsValid(template.ProjectSettings.BuildHost))
                {
                    BuildOnLinux = true;
                    BuildComputer = template.ProjectSettings.BuildHost;

                    Backend.NewToolchainEngine.ManagedToolchain tc = HostHelpers.BspManager.ToolchainProviders.Find(template.ProjectSettings.BuildHost, template.ToolchainID, BSPEngine.ToolchainType.Linux, DeploymentStage.Default);
                    // tc may be null here, whereas the cross branch only selects a toolchain that
                    // was found.
                    _RemoteToolchainController?.SelectSpecificToolchain(tc);

                    // gdbserver is used only when the template also names a valid deployment host.
                    if (ZalmeZa.Commands.RemoteHostSettings.IsValid(template.ProjectSettings.DeploymentHost))
                    {
                        UseGdbserver = true;
                        DeploymentComputer = template.ProjectSettings.DeploymentHost;
                        if (template.DeploymentDir != null)
                            RemoteDeploymentPath = template.DeploymentDir;
                    }
                    else
                        UseGdbserver = false;
                }
                else
                {
                    BuildOnWindows = true;

                    Backend.NewToolchainEngine.ManagedToolchain ltc = HostHelpers.BspManager.ToolchainProviders.Find(template.ProjectSettings.BuildHost, template.ToolchainID, BSPEngine.ToolchainType.Linux, DeploymentStage.Default);
                    if (ltc != null)
                        CrossToolchainController?.SelectSpecificToolchain(ltc);

                    CrossDeploymentComputer = template.ProjectSettings.DeploymentHost;
                    if (template.DeploymentDir != null)
                        CrossDeploymentTarget = template.DeploymentDir;

                    // Deployment tests stay on unless the template asks to skip them.
                    AutoTestSettings = !template.ProjectSettings.SkipDeploymentTests;
                }
            }
        }
    }
}
