using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

public partial class SmartTerminal
{
	/// <summary>
	/// One command run from the terminal's prompt: its command line, the directory it ran in and
	/// the line of the terminal where it started. File names in the output are resolved against
	/// the directory of the command that printed them, so a relative name keeps pointing at the
	/// right file after a later cd.
	/// </summary>
	internal class CommandLog
	{
		public readonly SmartTerminal Owner;
		public readonly string CommandLine;
		public readonly string WorkingDirectory;
		public readonly int FirstLine;

		public CommandLog(SmartTerminal owner, string commandLine, string workingDirectory, int firstLine)
		{
			Owner = owner;
			CommandLine = commandLine;
			WorkingDirectory = workingDirectory;
			FirstLine = firstLine;
		}

		/// <summary>
		/// A link source for the terminal's lines: names of files whose extension is one of the
		/// auto-link extensions become links; clicking one puts its full path into the prompt.
		/// </summary>
		public ITerminalOptions.LinkSource CreateLinkSource() => new OutputLinkSource(Owner);

		public override string ToString() => WorkingDirectory + "$ " + CommandLine;
	}

	class OutputLinkSource : ITerminalOptions.LinkSource
	{
		readonly SmartTerminal _Owner;

		public OutputLinkSource(SmartTerminal owner)
		{
			_Owner = owner;
		}

		/// <summary>The command whose output the line belongs to: the last one started at or before it.</summary>
		CommandLog FindCommand(int line)
		{
			CommandLog result = null;
			foreach (var log in _Owner.commandLogs)
			{
				if (log.FirstLine <= line && (result == null || log.FirstLine >= result.FirstLine))
					result = log;
			}
			return result;
		}

		static bool IsPathChar(char c) => char.IsLetterOrDigit(c) || c == '/' || c == '.' || c == '_' || c == '-' || c == '~' || c == '+';

		public override ITerminalOptions.LinkInfo2[] FindLinks(int line, string text)
		{
			if (string.IsNullOrEmpty(text))
				return null;
			var log = FindCommand(line);
			if (log == null)
				return null;

			ITerminalOptions.LinkInfo2[] links = null;
			int i = 0;
			while (i < text.Length)
			{
				if (!IsPathChar(text[i]))
				{
					i++;
					continue;
				}
				int start = i;
				while (i < text.Length && IsPathChar(text[i]))
					i++;
				// Sentence punctuation after a name ("see main.cpp.") is not part of it.
				int end = i;
				while (end > start && text[end - 1] == '.')
					end--;
				string word = text.Substring(start, end - start);
				int dot = word.LastIndexOf('.');
				int slash = word.LastIndexOf('/');
				if (dot <= 0 || dot < slash || dot == word.Length - 1)
					continue;
				if (!_Owner.IsAutoLinkExtension(word.Substring(dot + 1)))
					continue;

				string fullPath = ResolvePath(log, word);
				var link = new ITerminalOptions.LinkInfo2 { Target = fullPath, OpenAction = () => _Owner.InsertPathIntoPrompt(fullPath) };
				if (links == null)
					links = new ITerminalOptions.LinkInfo2[text.Length];
				for (int j = start; j < end; j++)
					links[j] = link;
			}
			return links;
		}

		string ResolvePath(CommandLog log, string name)
		{
			if (name.StartsWith("/"))
				return PathHelper.Normalize(name);
			if (name == "~" || name.StartsWith("~/"))
				return PathHelper.Normalize(_Owner.HomeDirectory + name.Substring(1));
			return PathHelper.Normalize(PathHelper.Combine(log.WorkingDirectory ?? _Owner.HomeDirectory, name));
		}
	}

	/// <summary>
	/// Types a path into the prompt at the caret (quoted when it has spaces), followed by a
	/// space. Without an active prompt (a command is running) nothing is typed.
	/// </summary>
	internal void InsertPathIntoPrompt(string path)
	{
		var region = currentRecord?.Region;
		if (region == null || string.IsNullOrEmpty(path))
			return;
		string insertion = (path.Contains(" ") ? "\"" + path + "\"" : path) + " ";
		string input = region.Text ?? "";
		int offset = region.CursorOffset;
		if (offset < 0 || offset > input.Length)
			offset = input.Length;
		region.Text = input.Substring(0, offset) + insertion + input.Substring(offset);
		region.CursorOffset = offset + insertion.Length;
	}
}
