using System.Linq;
using System.Text.RegularExpressions;

namespace SmarTTY.GUI.Backend
{
	/// <summary>
	/// Works out the folder a terminal's shell is in: a smart terminal knows it; for a shell it is
	/// read from the title or the prompt ("user@host:~/src$"), with "~" taken as the home folder.
	/// </summary>
	static class RemoteDirHelper
	{
		static readonly Regex PromptDirectory = new Regex(@"[^\s@]+@[^\s:]+:\s*(?<dir>~(?:/[^$#>]*)?|/[^$#>]*?)\s*[$#>]");
		static readonly Regex TitleDirectory = new Regex(@"[^\s@]+@[^\s:]+:\s*(?<dir>~(?:/.*)?|/.*)$");

		/// <summary>The shell's folder, or null when the terminal does not show it.</summary>
		public static string TryGetCurrentDir(TerminalEmulatorControl2 terminal, SshConnectionWorker session, ref string cachedHomeDir)
		{
			if (terminal is SmartTerminal smart)
				return smart.CurrentDirectory;

			string directory = null;
			var title = terminal.Title;
			if (!string.IsNullOrEmpty(title))
			{
				var match = TitleDirectory.Match(title.Trim());
				if (match.Success)
					directory = match.Groups["dir"].Value.Trim();
			}
			if (directory == null)
			{
				int line = terminal.TopLine + terminal.CursorPosition.Y;
				for (int i = line; i >= 0 && i >= line - 2 && directory == null; i--)
				{
					var text = terminal.GetLineText(i);
					if (text == null)
						continue;
					var match = PromptDirectory.Match(text);
					if (match.Success)
						directory = match.Groups["dir"].Value.Trim();
				}
			}
			if (directory == null)
				return null;

			if (directory.StartsWith("~"))
			{
				if (cachedHomeDir == null && session != null)
					cachedHomeDir = session.RunCmd("echo $HOME", false, null)?.FirstOrDefault()?.Trim();
				if (string.IsNullOrEmpty(cachedHomeDir))
					return null;
				directory = cachedHomeDir.TrimEnd('/') + directory.Substring(1);
				if (directory.Length == 0)
					directory = "/";
			}
			return directory;
		}
	}
}
