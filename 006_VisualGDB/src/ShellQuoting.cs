using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

/// <summary>
/// What a smart terminal knows about the shell commands typed in it: the command history, and
/// for each command the options it was used with, so completion can offer them. Also quotes
/// text for the inside of a double-quoted bash argument.
/// </summary>
public class ShellQuoting : IDisposable
{
	readonly List<string> _History = new List<string>();
	readonly CommandCatalog _Commands = new CommandCatalog();
	readonly object _Lock = new object();

	/// <summary>One command as seen in the history.</summary>
	public class CommandInfo
	{
		public readonly string Name;
		readonly HashSet<string> _Options = new HashSet<string>(StringComparer.Ordinal);
		internal bool SeenWithArguments;

		public CommandInfo(string name)
		{
			Name = name;
		}

		/// <summary>Options (words starting with '-') the command was used with; null when none.</summary>
		public string[] Options => _Options.Count == 0 ? null : _Options.OrderBy(o => o, StringComparer.Ordinal).ToArray();

		/// <summary>
		/// True while the command was only ever run without arguments: typing a space after it
		/// then opens no suggestion list by itself.
		/// </summary>
		public bool SuppressAutoTriggers => !SeenWithArguments;

		internal void AddOption(string option) => _Options.Add(option);
	}

	/// <summary>The commands seen so far, by name.</summary>
	public class CommandCatalog
	{
		readonly Dictionary<string, CommandInfo> _Commands = new Dictionary<string, CommandInfo>(StringComparer.Ordinal);

		/// <summary>The command a command line starts with; null if it was never seen.</summary>
		public CommandInfo LookupCommand(string commandLine)
		{
			string[] words = SplitWords(commandLine);
			if (words.Length == 0)
				return null;
			lock (_Commands)
				return _Commands.TryGetValue(words[0], out CommandInfo info) ? info : null;
		}

		internal void Record(string commandLine)
		{
			string[] words = SplitWords(commandLine);
			if (words.Length == 0)
				return;
			lock (_Commands)
			{
				if (!_Commands.TryGetValue(words[0], out CommandInfo info))
					_Commands[words[0]] = info = new CommandInfo(words[0]);
				if (words.Length > 1)
					info.SeenWithArguments = true;
				foreach (string word in words.Skip(1))
					if (word.Length > 1 && word[0] == '-' && word != "--")
						info.AddOption(word.Split('=')[0]);
			}
		}
	}

	/// <param name="savedHistory">Commands of earlier sessions, oldest first; may be null.</param>
	public ShellQuoting(IEnumerable<string> savedHistory)
	{
		foreach (string command in savedHistory ?? new string[0])
			AddCommand(command);
	}

	volatile bool _Disposed;

	/// <summary>
	/// Knowledge for a terminal session: the remote shell's saved history (~/.bash_history) is
	/// read through the session's command runner in the background and put before the commands
	/// typed since.
	/// </summary>
	public ShellQuoting(VisualTTY.ISSHCommandRunner runner, SshConnectionWorker session)
		: this((IEnumerable<string>)null)
	{
		if (runner == null || session == null)
			return;
		new Thread(() => LoadRemoteHistory(runner)) { IsBackground = true, Name = "Shell history" }.Start();
	}

	void LoadRemoteHistory(VisualTTY.ISSHCommandRunner runner)
	{
		string[] saved;
		try
		{
			saved = runner.RunCommand("tail -n 1000 ~/.bash_history 2>/dev/null")?.Where(l => !string.IsNullOrWhiteSpace(l) && !l.StartsWith("#")).ToArray();
			if (saved == null || saved.Length == 0)
				return;
		}
		catch
		{
			// A session that cannot read the history gives completion only what is typed here.
			return;
		}
		if (_Disposed)
			return;
		lock (_Lock)
			_History.InsertRange(0, saved);
		foreach (string command in saved)
			_Commands.Record(command);
	}

	/// <summary>Stops using the session: a history still being read is dropped.</summary>
	public void Dispose()
	{
		_Disposed = true;
	}

	public CommandCatalog Commands => _Commands;

	/// <summary>Records a command the user ran.</summary>
	public void AddCommand(string commandLine)
	{
		if (string.IsNullOrWhiteSpace(commandLine))
			return;
		lock (_Lock)
			_History.Add(commandLine);
		_Commands.Record(commandLine);
	}

	/// <summary>The recorded commands, oldest first.</summary>
	public string[] GetHistory()
	{
		lock (_Lock)
			return _History.ToArray();
	}

	/// <summary>
	/// Escapes text for the inside of a double-quoted bash argument: backslash, double quote,
	/// dollar sign and backquote get a backslash before them.
	/// </summary>
	public static string EscapeArgument(string text)
	{
		if (text == null)
			return null;
		StringBuilder result = new StringBuilder(text.Length);
		foreach (char c in text)
		{
			if (c == '\\' || c == '"' || c == '$' || c == '`')
				result.Append('\\');
			result.Append(c);
		}
		return result.ToString();
	}

	/// <summary>Splits a command line into words at blanks outside quotes; quotes are kept.</summary>
	static string[] SplitWords(string commandLine)
	{
		var words = new List<string>();
		var word = new StringBuilder();
		char quote = '\0';
		foreach (char c in commandLine ?? "")
		{
			if (quote != '\0')
			{
				word.Append(c);
				if (c == quote)
					quote = '\0';
			}
			else if (c == '"' || c == '\'')
			{
				quote = c;
				word.Append(c);
			}
			else if (char.IsWhiteSpace(c))
			{
				if (word.Length > 0)
				{
					words.Add(word.ToString());
					word.Clear();
				}
			}
			else
				word.Append(c);
		}
		if (word.Length > 0)
			words.Add(word.ToString());
		return words.ToArray();
	}
}
