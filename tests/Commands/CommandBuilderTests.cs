/*
 * Checks how CommandBuilder turns a command, its stdin redirection, working folder, environment
 * setup files and flags into one shell command line. The tests run the built text through a real
 * bash and compare what it prints. The sudo and terminal flags are checked separately, and so is
 * the elevated case that leaves the text alone. A last test checks how a Cygwin toolchain rewrites
 * an interactive bash action that must change into a folder whose path contains spaces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using VisualGDBExtensibility;
using ZalmeZa.Commands;
using Xunit;

namespace Core.Tests.Commands
{
    public class CommandBuilderTests : IDisposable
    {
        /// <summary>
        /// The folder name contains spaces, so every path the builder emits must be quoted
        /// correctly for the tests to pass.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "cb dir " + Guid.NewGuid().ToString("N"));

        public CommandBuilderTests() => Directory.CreateDirectory(dir);
        public void Dispose() => Directory.Delete(dir, true);

        class Builder : CommandBuilder
        {
            /// <summary>
            /// Exposes the inherited BuildCommand and always passes a default RemoteSession. It
            /// returns only the four parts the tests inspect.
            /// </summary>
            public static (string Text, SortOrder2 Mode, string Token, string Term) Build(string command, string stdin, string workingDir, ExpandedEnvironment env, CommandFlags flags, bool elevated = false)
            {
                var parts = BuildCommand(command, stdin, workingDir, env, flags, elevated, default(RemoteSession));
                return (parts.commandText, parts.executionMode, parts.sudoToken, parts.terminalType);
            }
        }

        static string Bash(string commandText)
        {
            // Wraps the text in single quotes for bash -c. Each embedded single quote becomes '\''
            // (close the quote, add an escaped quote, reopen it), so for example it's is passed as
            // 'it'\''s'.
            var psi = new ProcessStartInfo("bash", "-c '" + commandText.Replace("'", "'\\''") + "'") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Trim drops the trailing newline that echo adds, so the result can be compared
                // with a plain expected string.
                return output.Trim();
            }
        }

        [Fact]
        public void TheCommandRunsInItsFolderAfterTheSetupFilesWithItsInput()
        {
            string tool = Path.Combine(dir, "my tool.sh"), setup = Path.Combine(dir, "env setup.sh");
            // The tool reads one line of stdin and prints the current folder name, SDK_ROOT and
            // that line. All three appear in the output only if the built command changed folder,
            // sourced the setup file and applied the redirection.
            File.WriteAllText(tool, "read line\necho \"$(basename \"$PWD\")|$SDK_ROOT|$line\"\n");
            File.WriteAllText(setup, "export SDK_ROOT=/opt/sdk\n");
            File.WriteAllText(Path.Combine(dir, "input.txt"), "hello\n");
            // The tool is invoked directly by its path, so it needs the execute bit.
            Process.Start("chmod", $"+x \"{tool}\"").WaitForExit();

            var env = new ExpandedEnvironment { EnvironmentSetupFiles = new List<string> { setup } };
            // The stdin argument is the redirection text itself. input.txt is relative, so it
            // resolves only after the change into dir.
            var cmd = Builder.Build(tool, "< input.txt", dir, env, CommandFlags.None);

            Assert.Equal(Path.GetFileName(dir) + "|/opt/sdk|hello", Bash(cmd.Text));
            // Without sudo or terminal flags the mode is SortOrder2.Ascending and no token or
            // terminal type is produced.
            Assert.Equal(SortOrder2.Ascending, cmd.Mode);
            Assert.Null(cmd.Token);
            Assert.Null(cmd.Term);
        }

        [Fact]
        public void SudoWrapsTheCommandUnlessTheSessionIsElevated()
        {
            // The argument holds two spaces inside quotes, so the check at the end shows whether
            // those inner quotes survive the sudo wrapping.
            var sudo = Builder.Build("/bin/echo", "\"a  b\"", null, null, CommandFlags.UseSUDO | CommandFlags.EnableTerminalEmulation | CommandFlags.DisableCharacterEchoing);
            Assert.Equal(SortOrder2.Unsorted, sudo.Mode);
            Assert.Equal("xterm", sudo.Term);
            // stty -echo comes from DisableCharacterEchoing. sudo -S reads the password from
            // stdin, and the -p prompt embeds the per-command token returned in Token.
            string prefix = "stty -echo && sudo -S -p VisualGDB_SudoPassword_" + sudo.Token + " ";
            Assert.StartsWith(prefix, sudo.Text);
            // What sudo would run keeps the inner quotes.
            Assert.Equal("VisualGDB_SudoDone_" + sudo.Token + "\na  b", Bash(sudo.Text.Substring(prefix.Length)));

            // With elevated set, UseSUDO and terminal emulation change nothing: the text comes
            // back verbatim and no token is issued.
            var elevated = Builder.Build("${CMD}", null, null, null, CommandFlags.UseSUDO | CommandFlags.EnableTerminalEmulation, true);
            Assert.Equal("${CMD}", elevated.Text);
            Assert.Null(elevated.Token);
            // A bare command containing a space is quoted as a whole, while one that starts with a
            // variable assignment is left unquoted.
            Assert.Equal("\"ls -l\"", Builder.Build("ls -l", null, null, null, CommandFlags.None).Text);
            Assert.Equal("CC=gcc make", Builder.Build("CC=gcc make", null, null, null, CommandFlags.None).Text);
        }

        [Fact]
        public void AnInteractiveCygwinBashEntersAFolderWithSpaces()
        {
            var definition = new VisualGDB.Wizard.Toolchains.ToolchainDefinition(false) { SourceDirMapping = new VisualGDBProjectHelpers.SourceDirMapping { PathStyle = VisualGDBProjectHelpers.GDBPathStyle.flgCygwin } };
            var toolchain = new VisualGDB.Backend.NewToolchainEngine.ManagedToolchain(new VisualGDB.Backend.NewToolchainEngine.CustomToolchain { Toolchain = definition }, new global::BSPEngine.ToolchainSource.Other(dir), new HostFormatter.HostIdentity { Id = "local" });
            var action = new CommandLineAction { Command = "make", Arguments = "all", WorkingDirectory = "/home/my dir" };
            // The Cygwin path style together with InteractiveBash makes the arguments a --login -c
            // script that changes into the single-quoted working folder before running the command
            // with its arguments.
            toolchain.AdjustCommandLineAction(action, VisualGDBProjectHelpers.CygwinShellMode.InteractiveBash);
            Assert.Equal("--login -c \"cd '/home/my dir' && make all\"", action.Arguments);
        }
    }
}
