// Namespaces that files import but take no type from yet; they only need to exist for those
// imports to resolve.
namespace VisualGDB.Backend.AdvancedBuildLogs.Completion
{
}

namespace VisualGDB.Backend.BSPAPI
{
}

namespace VisualGDB.Backend.BSPAPI.MCUMonitor
{
}

namespace VisualGDB.Backend.Common
{
}

namespace VisualGDB.Backend.Core
{
}

namespace VisualGDB.Backend.CrossPlatformBuildLog
{
}

namespace VisualGDB.Backend.Embedded.CMake.Modifiers
{
}

namespace VisualGDB.Backend.Simulation
{
}

namespace VisualGDB.Backend.Subsystems.Build.Custom
{
}

namespace VisualGDB.Backend.Subsystems.Build.Ninja
{
}

namespace VisualGDB.Backend.Subsystems.BuildLogSanitizing
{
}

namespace VisualGDB.Backend.Subsystems.BuildMakeFile
{
}

namespace VisualGDB.Backend.Subsystems.CMake
{
}

namespace VisualGDB.Backend.Subsystems.Core
{
}

namespace VisualGDB.Backend.Subsystems.Diagnostics
{
}

namespace VisualGDB.Backend.Subsystems.Embedded.Files
{
}

namespace VisualGDB.Backend.Subsystems.Embedded.Outline
{
}

namespace VisualGDB.Backend.Subsystems.FirmwareAnalysis
{
}

namespace VisualGDB.Backend.Subsystems.Frameworks
{
}

namespace VisualGDB.Backend.Subsystems.IDELevelProjectBase
{
}

namespace VisualGDB.Backend.Subsystems.MachineInterface
{
}

namespace VisualGDB.Backend.Subsystems.MachineInterface.Requests
{
}

namespace VisualGDB.Backend.Subsystems.PVS.VisualKernel
{
}

namespace VisualGDB.Backend.Subsystems.ProjectSettingsImportExport
{
}

namespace VisualGDB.Backend.Subsystems.ProjectView
{
}

namespace VisualGDB.Backend.Subsystems.Threading
{
}

namespace VisualGDB.Backend.Subsystems.ToolchainDependencyTracking
{
}

namespace VisualGDB.Backend.Subsystems.ToolchainWarnings
{
}

namespace VisualGDB.Backend.Subsystems.Usability
{
}

namespace VisualGDB.Backend.Subsystems.VisualStudio
{
}

namespace VisualGDB.CodeCompiler
{
}

namespace VisualGDB.Common_DataModel
{
}

namespace VisualGDB.Common_GUI.Controls
{
}

namespace VisualGDB.Common_GUI.WPF.Property_pages.Debug
{
}

namespace VisualGDB.Common_GUI.WindowsForms
{
}

namespace VisualGDB.Connections.DeploymentSubsystems.Linux.AutoDetect
{
}

namespace VisualGDB.Connections.DeploymentSubsystems.Linux.Core
{
}

namespace VisualGDB.Core.CMakeClient.ResourceBrowserModel
{
}

namespace VisualGDB.Core.CodeModel.Model
{
}

namespace VisualGDB.DebugMethods.EmbeddedDebugProbes
{
}

namespace VisualGDB.DeviceGroups
{
}

namespace VisualGDB.Embedded
{
}

namespace VisualGDB.Frameworks
{
}

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.LiveWatch.Tracing.Annotations
{
}

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.AdvancedAnalysis.Tracing.Annotations
{
}

namespace VisualGDB.Integration
{
}

namespace VisualGDB.Integration.Legacy
{
}

namespace VisualGDB.Integration.VS
{
}

namespace VisualGDB.Integration.VS10
{
}

namespace VisualGDB.Integration.VS11
{
}

namespace VisualGDB.Integration.VS14
{
}

namespace VisualGDB.Integration.VSProject
{
}

namespace VisualGDB.LinuxKernel.AdvancedProjectSubsystem.KernelReleases
{
}

namespace VisualGDB.LinuxKernel.Backend
{
}

namespace VisualGDB.LinuxKernel.Core.Commands
{
}

namespace VisualGDB.LinuxKernel.Core.GUI.WPF.LinuxKernel.Property_pages.Linux.Kernel.Dialogs
{
}

namespace VisualGDB.LinuxKernel.Core.Packaging
{
}

namespace VisualGDB.LinuxKernel.SeparateDebugInfo.Indexing
{
}

namespace VisualGDB.OutputParsing
{
}

namespace VisualGDB.SerialPortsServices
{
}

namespace VisualGDB.SolutionOps
{
}

namespace VisualGDB.UtilitySite
{
}

namespace VisualGDB.WPF.Wizards.Linux.Kernel
{
}

namespace VisualGDBJson
{
}

namespace VisualKernelCommon
{
}

namespace VisualKernelCore
{
}

namespace VisualKernelCore.ExtractSymbolData
{
}

namespace VisualKernelCore.Properties
{
}

namespace VisualKernelCore.UI_Helpers.Helper_Controls.Property_pages.CMake
{
}

namespace VisualKernelCore.UI_Helpers.Helper_Controls.Property_pages.SourceList
{
}

namespace VisualKernelCore.UI_Helpers.Helper_Controls.Property_Pages.IncludeDirectories
{
}

namespace VisualKernelCore.UI_helpers.Helper_Controls.Property_pages.Helpers
{
}

namespace VisualKernelCore.UI_Helpers.UI_helpers.Helper_Controls.Property_Pages.CMake
{
}

namespace VisualKernelCore.UI_Helpers.UI_helpers.Helper_Controls.Property_Pages.Source_List
{
}

namespace VisualKernelDebugGdb.Commands
{
}

namespace VisualGDB.Dialogs
{
}

namespace VisualGDB.ProjectSystem
{
}
