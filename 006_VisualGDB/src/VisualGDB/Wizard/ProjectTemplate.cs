using BSPEngine;
using MeldeTia.Extensions;
using MeldeTia.Tools;
using MeldeTia;
using ZalmeZa.Commands;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VisualGDB.Backend;
using VisualGDB.Linux_Packages;
using VisualGDB.Backend;


namespace VisualGDB.Wizard
{
    /// <summary>
    /// Describes a project template: output kind, build system, and optional build and clean
    /// commands that replace the defaults.
    /// </summary>
    public class ProjectTemplate
    {
        /// <summary>
        /// Template name 
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Template description 
        /// </summary>
        public string Description { get; set; }

        //The name of the directory containing the template
        public string DirectoryName;

        public bool App;
        public bool DynamicLib;
        public bool StaticLib;
        public string MainPythonScript;
        public TemplateLanguage Language;

        /// <summary>
        /// Overrides build system type for the new template
        /// </summary>
        public ExternalBuildSystemType BuildSystem = ExternalBuildSystemType.Make;

        /// <summary>
        /// Build system variant
        /// </summary>
        public string BuildSystemVariant;

        /// <summary>
        /// Alternate build command line for debug builds
        /// </summary>
        public CommandLineAction AlternateBuildCommand;

        /// <summary>
        /// Alternate build command line for release builds
        /// </summary>
        public CommandLineAction AlternateBuildCommandRelease;

        /// <summary>
        /// Alternate clean command line for debug builds
        /// </summary>
        public CommandLineAction AlternateCleanCommand;

        /// <summary>
        /// Alternate clean command line for release builds
        /// </summary>
        public CommandLineAction AlternateCleanCommandRelease;

        public string FileTransferMasks;

        /// <summary>
        /// List of Linux packages required to compile the project.
        /// </summary>
        public TestableLinuxPackage[] RequiredLinuxPackages;

        /// <summary>
        /// Additional tool flags.
        /// </summary>
        public ToolFlags ExtraFlags;

        /// <summary>
        /// Name of the primary binary after successful compilation
        /// </summary>
        public string PrimaryOutputName;

        /// <summary>
        /// True for the CMake build system or for a variant named "CMake", compared ignoring case.
        /// </summary>
        public bool IsCMake { get { return BuildSystem == ExternalBuildSystemType.CMake || StringComparer.InvariantCultureIgnoreCase.Compare(BuildSystemVariant, "CMake") == 0; } }

        public bool UnitTest;

        public override string ToString()
        {
            return Name;
        }

        public ProjectTemplate Clone()
        {
            // This is a shallow copy; arrays and CommandLineAction objects stay shared with the
            // original.
            return (ProjectTemplate)MemberwiseClone();
        }

        internal void ReplaceBuildCommand(ref CommandLineAction action, bool isDebug, bool isWindows)
        {
            var template = AlternateBuildCommand;

            // Release builds use the release template only if one exists; otherwise the debug
            // template is used.
            if (!isDebug && AlternateBuildCommandRelease != null)
                template = AlternateBuildCommandRelease;

            if (template != null)
                ReplaceCommandLineAction(ref action, template, isWindows);
        }

        internal void ReplaceCleanCommand(ref CommandLineAction action, bool isDebug, bool isWindows)
        {
            var template = AlternateCleanCommand;

            if (!isDebug && AlternateCleanCommandRelease != null)
                template = AlternateCleanCommandRelease;

            if (template != null)
                ReplaceCommandLineAction(ref action, template, isWindows);
        }

        static void ReplaceCommandLineAction(ref CommandLineAction action, CommandLineAction template, bool isWindows)
        {
            // Only non-null template fields replace the action's fields, so a template can
            // override just part of it.
            if (template.Command != null)
                action.Command = template.Command;
            if (template.Arguments != null)
                action.Arguments = template.Arguments;
            if (template.WorkingDirectory != null)
                action.WorkingDirectory = template.WorkingDirectory;
            if (template.Environment != null)
                action.Environment = template.Environment;

            // On Windows "echo" is a cmd built-in, so it runs as "cmd.exe /c echo <args>".
            if (isWindows && action.Command == "echo")
            {
                action.Arguments = "/c " + action.Command + " " + action.Arguments;
                action.Command = "cmd.exe";
            }
        }
    }

}
