namespace VisualTTY
{
	/// <summary>
	/// Settings of the virtual (line-editing) terminal: which file extensions become links in the
	/// output, what brings up completion, the shell used for commands and the wrapper that runs
	/// interactive commands, and whether the current folder's file list is shown beside it.
	/// </summary>
	public class VirtualTerminalSettings
	{
		/// <summary>
		/// File extensions (without dots) whose file names are shown as links, separated by ';'.
		/// </summary>
		public string AutoLinkExtensions = "c;cpp;h;hpp;txt;log;sh;py;xml;json";

		public string DefaultShell = "bash";

		/// <summary>
		/// Runs each command through an interactive DefaultShell ("-i -c"), so that the user's
		/// shell start-up files (aliases, paths) apply to it.
		/// </summary>
		public bool InteractiveModeWrapper;

		public CompletionTriggerSettings CompletionTriggers = new CompletionTriggerSettings();

		/// <summary>Shows the panel listing the terminal's current remote folder.</summary>
		public bool ShowFileExplorer = true;

		/// <summary>
		/// Which keys show the completion list while a command is typed.
		/// </summary>
		public class CompletionTriggerSettings
		{
			public bool FirstCharacterInWord = true;
			public bool Space;
			public bool Slash = true;
			public bool CtrlSpace = true;
		}
	}
}
