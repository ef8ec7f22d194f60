using System;
using System.Text;
using ZalmeZa.Commands;

/// <summary>
/// Raised when a command-line tool fails to start or exits with an error. It keeps the command,
/// the host it ran on, its exit code and output, so the failure can be shown with details.
/// </summary>
public class ToolStartupException : Exception
{
    public readonly CommandLineAction Action;
    public readonly RemoteHostSettings HostSettings;
    public readonly string[] OutputLines;
    public readonly int ExitCode;
    public readonly HelpLauncher.HelpTopic? HelpTopic;

    public ToolStartupException(CommandLineAction action, RemoteHostSettings hostSettings, string message, string[] outputLines, int exitCode, HelpLauncher.HelpTopic? helpTopic)
        : base(message)
    {
        Action = action;
        HostSettings = hostSettings;
        OutputLines = outputLines ?? new string[0];
        ExitCode = exitCode;
        HelpTopic = helpTopic;
    }

    /// <summary>
    /// First line of the details text.
    /// </summary>
    public virtual string Summary
    {
        get { return "A command-line tool has failed:"; }
    }

    /// <summary>
    /// The message, the command and where it ran, the exit code and the output of the tool.
    /// </summary>
    public virtual string FormatMessage()
    {
        StringBuilder sb = new StringBuilder();
        sb.AppendLine(Message);
        if (Action != null)
        {
            sb.AppendLine("Command: " + Action.CommandLine);
            if (!string.IsNullOrEmpty(Action.WorkingDirectory))
                sb.AppendLine("Working directory: " + Action.WorkingDirectory);
        }
        sb.AppendLine("Computer: " + RemoteHostSettings.GetUserFriendlyComputerName(HostSettings));
        sb.AppendLine("Exit code: " + ExitCode);
        if (OutputLines.Length > 0)
        {
            sb.AppendLine("Output:");
            foreach (string line in OutputLines)
                sb.AppendLine(line.TrimEnd('\r'));
        }
        return sb.ToString();
    }

    public string GetDetails()
    {
        return Summary + "\r\n" + FormatMessage();
    }
}
