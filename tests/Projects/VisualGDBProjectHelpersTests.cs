using System;
using System.IO;
using VisualGDBProjectHelpers;
using Xunit;
using ZalmeZa.Commands;

namespace Core.Tests.Projects
{
    public class VisualGDBProjectHelpersTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "helpers-" + Guid.NewGuid().ToString("N"));

        public VisualGDBProjectHelpersTests() => Directory.CreateDirectory(dir);

        public void Dispose() => Directory.Delete(dir, true);

        // Writes a settings file of the older format with the given Settings content (and what
        // follows it) and loads it.
        VisualGDBProjectSettings LoadOldFormat(string settings, string rest = "")
        {
            string file = Path.Combine(dir, "old-Debug.vgdbsettings");
            File.WriteAllText(file, @"<?xml version=""1.0""?>
<VisualGDBProjectSettings xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">
  <Settings xsi:type=""BasicBuildSettings"">" + settings + @"
  </Settings>" + rest + @"
</VisualGDBProjectSettings>");
            return VisualGDBProjectSettings.Load(file);
        }

        // A "set variable from command" action takes the first non-blank line of the output, or
        // the first group of the first line its expression matches; merged lists run in order.
        [Fact]
        public void CustomActionsTakeAVariableFromCommandOutputAndMergeInOrder()
        {
            Assert.Equal("12.2.0", SetVariableFromCommandAction.ParseOutput("version ([0-9.]+)", new[] { "", "Using built-in specs.", "  gcc version 12.2.0 (Debian)  " }));
            Assert.Equal("first", SetVariableFromCommandAction.ParseOutput(null, new[] { " ", " first ", "second" }));
            Assert.Null(SetVariableFromCommandAction.ParseOutput("version ([0-9.]+)", new[] { "no match" }));

            var pre = new CustomActionList { new CommandLineAction { Command = "pre" } };
            var post = new CustomActionList { new CommandLineAction { Command = "post" } };
            var merged = CustomActionList.Merge(pre, post);
            Assert.Equal(new[] { "pre", "post" }, merged.ConvertAll(a => ((CommandLineAction)a).Command));
            Assert.Same(pre, CustomActionList.Merge(pre, null));
        }

        // A custom build's action lists are stored in the project's settings file and read back
        // with each action's own type.
        [Fact]
        public void CustomBuildSettingsKeepTheirActionsInTheProjectFile()
        {
            string file = Path.Combine(dir, "custom-Debug.vgdbsettings");
            var build = new CustomBuildSettings();
            build.BuildActions.Add(new CommandLineAction { Command = "make", Arguments = "-j2", WorkingDirectory = "$(ProjectDir)" });
            build.BuildActions.Add(new SetVariableFromCommandAction { Command = "gcc", Arguments = "--version", VariableName = "GccVersion", RegularExpression = "([0-9.]+)$" });
            build.CleanActions.Add(new CommandLineAction { Command = "make", Arguments = "clean" });
            Assert.True(new VisualGDBProjectSettings { Settings = build }.SaveAs(file));

            var loaded = Assert.IsType<CustomBuildSettings>(VisualGDBProjectSettings.Load(file).Settings);
            Assert.Equal(2, loaded.BuildActions.Count);
            Assert.Equal("-j2", Assert.IsType<CommandLineAction>(loaded.BuildActions[0]).Arguments);
            Assert.Equal("GccVersion", Assert.IsType<SetVariableFromCommandAction>(loaded.BuildActions[1]).VariableName);
            Assert.Equal("clean", ((CommandLineAction)Assert.Single(loaded.CleanActions)).Arguments);
        }

        // A settings file of the older format, whose gdb command line runs a program through
        // "--interpreter mi --args", is read as a launch of a new instance of that program.
        [Fact]
        public void OldGdbCommandLineIsReadAsANewInstanceLaunch()
        {
            VisualGDBProjectSettings settings = LoadOldFormat(@"
    <LaunchGDBCommand><Command>gdb</Command><Arguments>--interpreter mi --args ""/opt/demo/my app"" -v 2</Arguments><WorkingDirectory>/opt/demo</WorkingDirectory></LaunchGDBCommand>", @"
  <GDBStartup><GDBStartupCommands><string>set pagination off</string></GDBStartupCommands><SessionStartMode>AutoDetect</SessionStartMode></GDBStartup>");

            var launch = Assert.IsType<GDBLaunchParametersNewInstance>(settings.Settings.LaunchGDBSettings);
            Assert.Equal("gdb", launch.GDBExe);
            Assert.Equal("/opt/demo/my app", launch.DebuggedProgram);
            Assert.Equal("-v 2", launch.ProgramArguments);
            Assert.Equal("/opt/demo", launch.WorkingDirectory);
            Assert.Equal(new[] { "set pagination off" }, settings.AdditionalStartupCommands.GDBStartupCommands);
        }

        // A settings file of the older format with both a gdb command and a gdb server command
        // keeps the gdb command, and gets the server command and its start delay as server
        // settings, which save again.
        [Fact]
        public void OldGdbServerCommandIsReadBesideTheGdbCommand()
        {
            VisualGDBProjectSettings settings = LoadOldFormat(@"
    <LaunchGDBCommand><Command>arm-none-eabi-gdb</Command><Arguments>-x init.gdb</Arguments></LaunchGDBCommand>
    <GDBServerCommand><Command>openocd</Command><Arguments>-f board.cfg</Arguments></GDBServerCommand>
    <DelayAfterGDBServerCommand>3000</DelayAfterGDBServerCommand>");

            var launch = Assert.IsType<GDBLaunchParametersCustom>(settings.Settings.LaunchGDBSettings);
            Assert.Equal("arm-none-eabi-gdb", launch.GDBExe);
            Assert.Equal("-x init.gdb", launch.GDBArguments);
            Assert.Equal("openocd", launch.GDBServerCommand.Command);
            Assert.Equal("-f board.cfg", launch.GDBServerCommand.Arguments);
            Assert.Equal(3000, launch.GDBServerSettings.StartTimeout);
            Assert.True(settings.SaveAs(Path.Combine(dir, "saved-Debug.vgdbsettings")));
        }
    }
}
