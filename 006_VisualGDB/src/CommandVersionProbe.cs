/*
 * Runs a command-line tool through a TargetController, captures its output, and pulls a version
 * string (and optionally a target string) out of the captured lines with regular expressions.
 * RunAndMatchVersion does all the work. ProbeGcc, ProbeGdb and ProbeGnuMake only pick the regex
 * pair from RegularExpressionCollection, version group 2 and the "-v" argument. A failed launch or
 * a missing version either returns null or throws ToolProbeException with the captured output,
 * depending on throwOnFailure.
 */
using System;
using System.Collections.Generic;
using MeldeTia;
using ZalmeZa.Commands;
using VisualGDB.Backend;
using VisualGDBExtensibility;
using MeldeTia.Tools;

internal class CommandVersionProbe
{
    public static VersionQueryResult RunAndMatchVersion(TargetController controller, string command, ModifiedEnvirionment environment, SerializableRegex targetRegex, SerializableRegex versionRegex, int versionGroup, OutputLineHandler2 outputHandler, bool throwOnFailure = true, string arguments = "-v", bool ignoreExitCode = false)
    {
        List<string> lines = new List<string>();
        // Every output line is kept for matching and for the exception's log. The caller's handler
        // is chained onto the same delegate, so it sees lines as they arrive, right after the
        // echoed command line.
        OutputLineHandler2 handler = (line, lineType) => lines.Add(line);
        if (outputHandler != null)
        {
            handler += outputHandler;
            outputHandler(command + " " + arguments, OutputLineType.Raw);
        }

        CommandLineAction action = new CommandLineAction { Command = command, Arguments = arguments, Environment = environment };
        int exitCode = controller.ExecuteCommand(action.Command, action.Arguments, action.WorkingDirectory, action.Environment, handler, 10000, CommandFlags.None);
        // A non-zero exit is fatal only when ignoreExitCode is false; otherwise the output is
        // still scanned.
        if (exitCode != 0 && !ignoreExitCode)
        {
            if (!throwOnFailure)
                return null;
            throw new ToolProbeException(action, controller.RemoteSettings, "Failed to launch " + PathHelper.GetFileName(command), lines.ToArray(), exitCode);
        }

        VersionQueryResult result = new VersionQueryResult();
        // Each line is tested against both regexes, and a later match overwrites an earlier one,
        // so if two lines match the version regex the second line's group is kept. The target
        // always comes from group 1, the version from versionGroup.
        foreach (string line in lines)
        {
            RegexMatch match = versionRegex.Match(line);
            if (match.Success)
                result.Version = match.Groups[versionGroup].ToString();

            if (targetRegex != null)
            {
                match = targetRegex.Match(line);
                if (match.Success)
                    result.Target = match.Groups[1].ToString();
            }
        }

        // The version regex text is attached so the log shows what the output failed to match.
        if (result.Version == null)
        {
            if (!throwOnFailure)
                return null;
            throw new ToolProbeException(action, controller.RemoteSettings, "Failed to launch " + PathHelper.GetFileName(command), lines.ToArray(), exitCode, new CommandLogEntry("(version regex)", versionRegex.ToString(), true));
        }

        return result;
    }

    public static VersionQueryResult ProbeGcc(TargetController controller, string command, ModifiedEnvirionment environment, OutputLineHandler2 outputHandler, bool throwOnFailure = true)
    {
        return RunAndMatchVersion(controller, command, environment, RegularExpressionCollection.Instance.ToolchainTester.GCCTarget, RegularExpressionCollection.Instance.ToolchainTester.GCCVersion, 2, outputHandler, throwOnFailure, "-v", false);
    }

    public static VersionQueryResult ProbeGdb(TargetController controller, string command, ModifiedEnvirionment environment, OutputLineHandler2 outputHandler, bool throwOnFailure = true)
    {
        return RunAndMatchVersion(controller, command, environment, RegularExpressionCollection.Instance.ToolchainTester.GDBTarget, RegularExpressionCollection.Instance.ToolchainTester.GDBVersion, 2, outputHandler, throwOnFailure, "-v", false);
    }

    public static VersionQueryResult ProbeGnuMake(TargetController controller, string command, ModifiedEnvirionment environment, OutputLineHandler2 outputHandler, bool throwOnFailure = true)
    {
        // No target regex is passed, so Target stays null for make.
        return RunAndMatchVersion(controller, command, environment, null, RegularExpressionCollection.Instance.ToolchainTester.GNUMakeVersion, 2, outputHandler, throwOnFailure, "-v", false);
    }
}
