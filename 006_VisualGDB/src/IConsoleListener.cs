/// <summary>
/// Receives console text updates and program exits. exitCode is nullable, so an exit can arrive
/// without a code.
/// </summary>
public interface IConsoleListener
{
    void ConsoleTextUpdated(object sender, string text);
    void ConsoleProgramExited(object sender, int? exitCode);
}
