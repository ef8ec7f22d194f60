/*
 * Settings stored under a fixed XML type name for a build run by custom build and clean command
 * lines. The main build directory defaults to $(SourceDir), and makefile auto-update starts on.
 */
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Subsystems.Build
{
    [System.Xml.Serialization.XmlType("com.visualgdb.build.custom")]
    public class BasicCustomBuildSubsystemSettings : BuildSubsystemSettingsWithToolchain
    {
        public CommandLineAction BuildCommand;
        public CommandLineAction CleanCommand;

        public string AbsoluteTargetPath;
        public string MainBuildDirectory = "$(SourceDir)";

        public bool AutoUpdateMakefiles = true;
    }
}
