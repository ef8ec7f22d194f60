/*
 * Declares the contracts between a host application and the board-support and debug-method
 * configurators it loads. A configurator provides a UI control and its settings. The host gives it
 * the configured MCU, a command-line helper, GUI prompts, COM port listings and styling.
 * Interfaces with a trailing number extend the one they derive from with extra members, so a
 * caller that holds the base type has to test for the derived one before using the added members.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace BSPEngine
{
    public interface IBSPConfiguratorHost
    {
        ICommandLineHelper CommandLineHelper { get; }
        LoadedBSP.ConfiguredMCU MCU { get; }
        /// <summary>
        /// The combo box and footer are typed as object, so the host sets what control types it
        /// accepts; popupFooter may be left out and defaults to null.
        /// </summary>
        void MakeSearchableComboBox(object comboBox, SearchFilter filter, object popupFooter = null);
        void ReportException(Exception ex);
        IBasicGUIService GUIService { get; }
        COMPortInfo[] GetAvailableCOMPorts();
        void InstallStyles(object control);
        IAdvancedProjectDebugContext AdvancedModeContext { get; }
    }

    /// <summary>
    /// Adds only the project directory, so code written against IBSPConfiguratorHost keeps working
    /// and checks for this interface when it needs the path.
    /// </summary>
    public interface IBSPConfiguratorHost2 : IBSPConfiguratorHost
    {
        string ProjectDirectory { get; }
    }

    public interface IBasicGUIService
    {
        /// <summary>
        /// Returns a bool, so the caller gets the user's answer back; the icon defaults to a
        /// question mark here and to an asterisk in Report.
        /// </summary>
        bool Prompt(string text, MessageBoxIcon icon = MessageBoxIcon.Question);
        void Report(string text, MessageBoxIcon icon = MessageBoxIcon.Asterisk);
        DialogResult AbortRetryIgnore(string text);
        void LogToDiagnosticsConsole(string line);
    }

    public interface IBasicLoggingService
    {
        void LogLine(string line);
        void LogException(Exception ex, string message);
    }

    public interface ICommandLineHelper
    {
        string ExtractOption(string commandLine, CommandLineOption option);
        string ReplaceOption(string commandLine, CommandLineOption option, string newValue);
        /// <summary>
        /// The stripQuotes flag lets a caller choose whether quote characters stay on the split
        /// arguments.
        /// </summary>
        string[] SplitCommandLine(string commandLine, bool stripQuotes);
    }

    public interface ICommentDetector
    {
        bool ShouldSkipEntriesInLine(string line);
    }

    public interface IConsoleOutputClassifier
    {
        ClassifiedOutputLine ClassifyOutputLine(string line);
    }

    public interface ICustomBSPConfigurator
    {
        Control Control { get; }
        /// <summary>
        /// Settings cross this interface as a flat string-to-string dictionary that can be read and
        /// replaced as a whole.
        /// </summary>
        Dictionary<string, string> Configuration { get; set; }
    }

    public interface ICustomBSPConfigurator2 : ICustomBSPConfigurator
    {
        event EventHandler SettingsChanged;
    }

    public interface ICustomDebugMethodConfigurator
    {
        object Control { get; }
        /// <summary>
        /// Configuration has no setter, so new settings reach the configurator only through
        /// SetConfiguration, which also takes the interface context.
        /// </summary>
        object Configuration { get; }
        void SetConfiguration(object configuration, KnownInterfaceInstance context);
        ICustomSettingsTypeProvider TypeProvider { get; }
        event EventHandler SettingsChanged;
        bool SupportsLiveVariables { get; }
        string ValidateSettings();
        bool TryFixSettingsFromStubError(IGDBStubInstance stub);
    }

    public interface ICustomDebugMethodConfigurator2 : ICustomDebugMethodConfigurator
    {
        string ToolLocationPrompt { get; }
        void SetRemoteHostingContext(IRemoteHostingContext ctx);
    }

    public interface ICustomSettingsTypeProvider
    {
        Type[] SettingsObjectTypes { get; }
    }

    public interface ICustomStartupSequenceBuilder
    {
        string ID { get; }
        /// <summary>
        /// The BSP and debug-method settings arrive as string dictionaries, in the same form
        /// ICustomBSPConfigurator.Configuration uses.
        /// </summary>
        CustomStartupSequence BuildSequence(string targetPath, Dictionary<string, string> bspDict, Dictionary<string, string> debugMethodConfig, LiveMemoryLineHandler lineHandler);
        string Title { get; }
        string FirstStepName { get; }
        string SecondStepName { get; }
    }

    public interface IDebugMethodExtension
    {
        ICustomBSPConfigurator CreateConfigurator(LoadedBSP.ConfiguredMCU mcu, DebugMethod method);
        void AdjustDebugMethod(LoadedBSP.ConfiguredMCU mcu, ConfiguredDebugMethod method);
    }

    public interface IDebugMethodExtension2 : IDebugMethodExtension
    {
        IEnumerable<ICustomStartupSequenceBuilder> StartupSequences { get; }
    }

    public interface IExternalProjectImporter
    {
        string UniqueID { get; }
        string Name { get; }
        string ImportCommandText { get; }
        string ProjectFileFilter { get; }
        string HelpText { get; }
        string HelpURL { get; }
        ImportedExternalProject ImportProject(ProjectImportParameters parameters, IProjectImportService service);
        object SettingsControl { get; }
        /// <summary>
        /// Settings is read and written as an untyped object, next to the SettingsControl that
        /// presents it.
        /// </summary>
        object Settings { get; set; }
    }
}
