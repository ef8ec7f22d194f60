/*
 * Links a terminal control to its SSH channel and session.
 */
namespace SmarTTY.GUI.Backend
{
	class TerminalTag
	{
		public SSH.Channel Channel;
		public SessionWrapper Session;
	}
}
