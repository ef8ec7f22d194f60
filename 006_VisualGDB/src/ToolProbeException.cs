/*
 * Exception for a failed tool probe that extends ToolStartupException with a fixed summary, an
 * optional Header and attached log entries. All three are merged into the text from FormatMessage.
 */
using MeldeTia.Tools;
using ZalmeZa.Commands;

public class ToolProbeException : ToolStartupException
{
    public readonly CommandLogEntry[] Attachments;
    /// <summary>
    /// Set after construction; when non-empty it becomes the first line of the formatted message.
    /// </summary>
    public string Header;

    public ToolProbeException(CommandLineAction action, RemoteHostSettings hostSettings, string message, string[] outputLines, int exitCode, params CommandLogEntry[] attachments)
        : base(action, hostSettings, message, outputLines, exitCode, default(HelpLauncher.HelpTopic?))
    {
        Attachments = attachments;
    }

    public override string Summary
    {
        get
        {
            return "VisualKernel has attempted to test your settings by building a simple project and encountered the following error:";
        }
    }

    public override string FormatMessage()
    {
        string text = base.FormatMessage();
        if (!string.IsNullOrEmpty(Header))
            text = Header + "\r\n" + text;

        // Each attachment is appended after the base text, between a "----- contents of" title
        // line and a dashed closing line.
        if (!DataExtensions.IsNullOrEmpty(Attachments))
        {
            text += "\r\n";
            foreach (CommandLogEntry entry in Attachments)
            {
                text = text + "----- contents of " + entry.Title + " -----\r\n";
                text = text + entry.Contents + "\r\n";
                text += "-----------------------------------\r\n";
            }
        }
        return text;
    }
}
