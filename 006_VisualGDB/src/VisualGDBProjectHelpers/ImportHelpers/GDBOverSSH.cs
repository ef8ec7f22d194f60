/*
 * Declares two empty named subclasses of a command-line action type.
 */
namespace VisualGDBProjectHelpers.ImportHelpers
{
    public class LaunchGDBCommand: ZalmeZa.Commands.CommandLineAction {}

    public class GDBServerCommand: ZalmeZa.Commands.CommandLineAction {}
}
