/*
 * Holds a command string and an echo flag, both set once by the constructor.
 */
namespace SmarTTY.GUI.Backend
{
	public struct InitialCommand
	{
		public readonly string Command;
		public readonly bool Echo;

		public InitialCommand(string initialCommand, bool echoInitialCommand)
		{
			Command = initialCommand;
			Echo = echoInitialCommand;
		}
	}
}
