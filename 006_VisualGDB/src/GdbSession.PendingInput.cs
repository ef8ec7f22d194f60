using System.Linq;

public partial class GdbSession {
    /// <summary>
    /// Gives a line typed in the console to the command that waits for more input at gdb's ">"
    /// prompt (such as "commands" or "define"). Returns false when no command waits for input, so
    /// the caller sends the line as a command of its own.
    /// </summary>
    public bool SendToPendingCommand(string line) {
        CommandChannel channel = this.activeChannel;
        if (!this.commandRunning || channel == null) {
            return false;
        }
        string[] lines = channel.OutputLines;
        if (lines == null || !lines.Any(outputLine => outputLine == ">")) {
            return false;
        }
        channel.WriteCommand(line);
        return true;
    }
}
