using System;
using System.ComponentModel;
using GalleRio;

namespace VisualGDB.Common_GUI.Configuration_editors
{
    internal partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// The command-line builder that a make-based configuration runs to build, rebuild and
        /// clean the project with its settings file.
        /// </summary>
        const string CommandLineBuilderPath = "$(VISUALGDB_DIR)\\VisualGDB.exe";

        static string GetBuilderCommand(string mode)
        {
            return "\"" + CommandLineBuilderPath + "\" /" + mode + " \"$(ProjectPath)\" \"/solution:$(SolutionPath)\" \"/config:$(Configuration)\" \"/platform:$(Platform)\"";
        }

        static bool IsBuilderCommand(string command, string mode)
        {
            if (string.IsNullOrEmpty(command))
                return false;
            return command.IndexOf("VisualGDB.exe", StringComparison.OrdinalIgnoreCase) >= 0
                && command.IndexOf(" /" + mode + " ", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Whether the build, rebuild and clean commands of the make-based configuration run the
        /// command-line builder (otherwise the configuration needs repairing).
        /// </summary>
        protected static bool CheckMakeConfiguration(IMakeConfiguration configuration)
        {
            if (configuration == null)
                return false;
            return IsBuilderCommand(configuration.BuildCommand, "build")
                && IsBuilderCommand(configuration.RebuildCommandLine, "rebuild")
                && IsBuilderCommand(configuration.CleanCommand, "clean");
        }

        /// <summary>
        /// Points the build, rebuild and clean commands of the make-based configuration at the
        /// command-line builder.
        /// </summary>
        void g(IMakeConfiguration configuration)
        {
            configuration.BuildCommand = GetBuilderCommand("build");
            configuration.RebuildCommandLine = GetBuilderCommand("rebuild");
            configuration.CleanCommand = GetBuilderCommand("clean");
        }
    }
}
