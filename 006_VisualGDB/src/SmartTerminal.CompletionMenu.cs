using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

public partial class SmartTerminal
{
	/// <summary>
	/// The suggestion list of the smart terminal's prompt for the word being typed: command
	/// names (the first word of a command or of a pipeline segment), options the command was used
	/// with (a word starting with '-'), or the files and directories of the remote machine (the
	/// arguments; directories only after cd). The list is filled in the background and filtered
	/// while the user types; choosing an entry puts it in place of the word.
	/// </summary>
	internal class CompletionMenu : IDisposable
	{
		/// <summary>One word of a command line and where it is in it (End is exclusive).</summary>
		public struct CompletionItem
		{
			public readonly string Text;
			public readonly int Start;
			public readonly int End;

			public CompletionItem(string commandLine, int start, int end)
			{
				Start = start;
				End = end;
				Text = commandLine.Substring(start, end - start);
			}

			/// <summary>True when a caret at <paramref name="column"/> is inside or at either end of the word.</summary>
			public bool Contains(int column) => Text != null && column >= Start && column <= End;

			public override string ToString() => Text;
		}

		/// <summary>What the menu asks the terminal to do when it finishes: the new input line and caret.</summary>
		public class CompletionFinishedArgs : EventArgs
		{
			public string Text;
			public int CaretOffset;
			/// <summary>Run the line straight away (Enter chose the entry).</summary>
			public bool Execute;
		}

		/// <summary>The state of the menu after the last key it handled.</summary>
		public class MenuState
		{
			/// <summary>The menu has closed (an entry was chosen or the list was dismissed).</summary>
			public bool Close;
		}

		readonly SmartTerminal _Owner;
		readonly IItemPicker _Picker;
		readonly ParsingMode _Mode;
		readonly ShellQuoting.CommandInfo _Command;
		readonly bool _Manual;
		string _CommandLine;
		int _WordStart, _WordEnd;
		bool _Disposed;
		int _Generation;

		public event EventHandler<CompletionFinishedArgs> StateChanged;

		public MenuState CurrentState { get; private set; } = new MenuState();

		public CompletionMenu(SmartTerminal owner, string commandLine, ParsingMode mode, CompletionItem selected, IItemPicker picker, bool manual, ShellQuoting.CommandInfo command)
		{
			_Owner = owner;
			_Picker = picker ?? throw new ArgumentNullException(nameof(picker));
			_Mode = mode;
			_Command = command;
			_Manual = manual;
			_CommandLine = commandLine ?? "";
			if (selected.Text != null)
			{
				_WordStart = selected.Start;
				_WordEnd = selected.End;
			}
			else
			{
				_WordStart = _WordEnd = _CommandLine.Length;
			}

			_Picker.ItemSelected += OnItemSelected;
			_Picker.SetFilter(FilterText);
			LoadItems();
		}

		public bool IsOpen => !_Disposed && !CurrentState.Close && _Picker.IsOpen;

		string Word => _CommandLine.Substring(_WordStart, Math.Max(0, Math.Min(_WordEnd, _CommandLine.Length) - _WordStart));

		/// <summary>The part of the word the entries are matched against: for paths, the file name part.</summary>
		string FilterText
		{
			get
			{
				string word = Unquote(Word);
				if (_Mode == ParsingMode.Default || word.StartsWith("-"))
					return word;
				int slash = word.LastIndexOf('/');
				return slash < 0 ? word : word.Substring(slash + 1);
			}
		}

		/// <summary>Splits a command line into words at blanks outside quotes; '|', ';' and '&amp;' are words of their own.</summary>
		public static CompletionItem[] Tokenize(string commandLine)
		{
			var result = new List<CompletionItem>();
			if (string.IsNullOrEmpty(commandLine))
				return result.ToArray();
			int i = 0;
			while (i < commandLine.Length)
			{
				char c = commandLine[i];
				if (char.IsWhiteSpace(c))
				{
					i++;
					continue;
				}
				if (c == '|' || c == ';' || c == '&')
				{
					result.Add(new CompletionItem(commandLine, i, i + 1));
					i++;
					continue;
				}
				int start = i;
				char quote = '\0';
				while (i < commandLine.Length)
				{
					c = commandLine[i];
					if (quote != '\0')
					{
						if (c == quote)
							quote = '\0';
					}
					else if (c == '"' || c == '\'')
						quote = c;
					else if (c == '\\' && i + 1 < commandLine.Length)
						i++;
					else if (char.IsWhiteSpace(c) || c == '|' || c == ';' || c == '&')
						break;
					i++;
				}
				result.Add(new CompletionItem(commandLine, start, Math.Min(i, commandLine.Length)));
			}
			return result.ToArray();
		}

		static string Unquote(string word)
		{
			if (string.IsNullOrEmpty(word))
				return word ?? "";
			if (word.Length >= 2 && (word[0] == '"' || word[0] == '\'') && word[word.Length - 1] == word[0])
				return word.Substring(1, word.Length - 2);
			if (word[0] == '"' || word[0] == '\'')
				return word.Substring(1);
			return word.Replace("\\ ", " ");
		}

		static string QuoteIfNeeded(string text)
		{
			if (text.IndexOfAny(new[] { ' ', '\t', '"', '\'', '$', '`', '&', '|', ';', '(', ')' }) < 0)
				return text;
			return "\"" + ShellQuoting.EscapeArgument(text) + "\"";
		}

		void LoadItems()
		{
			string word = Unquote(Word);
			int generation = ++_Generation;
			if (_Mode == ParsingMode.Default)
			{
				SetItems(generation, GetCommandItems());
				return;
			}
			if (word.StartsWith("-"))
			{
				SetItems(generation, (_Command?.Options ?? new string[0]).Select(o => new PopupItem { Text = o, Icon = VirtualTerminalPopupItemIcon.Option }).ToArray());
				return;
			}

			// Files are listed on the remote machine, so the list is fetched off the UI thread.
			string directory = GetListedDirectory(word);
			bool directoriesOnly = _Mode == ParsingMode.Full;
			var thread = new Thread(() =>
			{
				PopupItem[] items;
				Exception error = null;
				try
				{
					items = ListDirectory(directory, directoriesOnly);
				}
				catch (Exception ex)
				{
					items = null;
					error = ex;
				}
				_Owner.PostTerminalAction(() =>
				{
					if (error != null)
					{
						if (!_Disposed && generation == _Generation)
							_Picker.DisplayException(error);
					}
					else
						SetItems(generation, items);
				});
			})
			{ IsBackground = true, Name = "Terminal completion" };
			thread.Start();
		}

		PopupItem[] GetCommandItems()
		{
			var names = new SortedSet<string>(StringComparer.Ordinal);
			foreach (var line in _Owner.analyzer?.GetHistory() ?? new string[0])
			{
				var tokens = Tokenize(line);
				// Every command of a pipeline counts, not only the first one.
				bool atCommand = true;
				foreach (var token in tokens)
				{
					if (token.Text == "|" || token.Text == ";" || token.Text == "&")
					{
						atCommand = true;
						continue;
					}
					if (atCommand && !token.Text.Contains("="))
						names.Add(Unquote(token.Text));
					atCommand = false;
				}
			}
			foreach (var builtin in new[] { "cd", "export", "exit", "clear" })
				names.Add(builtin);
			return names.Select(n => new PopupItem { Text = n, Icon = VirtualTerminalPopupItemIcon.Command }).ToArray();
		}

		/// <summary>The remote directory whose entries complete the word: the word's directory part, relative to the current directory.</summary>
		string GetListedDirectory(string word)
		{
			int slash = word.LastIndexOf('/');
			string dirPart = slash < 0 ? "" : word.Substring(0, slash + 1);
			if (dirPart.StartsWith("~"))
				dirPart = _Owner.HomeDirectory + dirPart.Substring(1);
			if (dirPart.StartsWith("/"))
				return dirPart;
			string cwd = _Owner.CurrentDirectory ?? _Owner.HomeDirectory ?? ".";
			return dirPart == "" ? cwd : cwd.TrimEnd('/') + "/" + dirPart;
		}

		PopupItem[] ListDirectory(string directory, bool directoriesOnly)
		{
			int? code;
			// -p marks directories with a trailing '/', -A lists hidden entries but not . and ..
			var lines = _Owner.Session.Execute("ls -1Ap \"" + ShellQuoting.EscapeArgument(directory) + "\"", out code, null);
			if (code != 0 || lines == null)
				return new PopupItem[0];
			var items = new List<PopupItem>();
			foreach (var line in lines)
			{
				if (string.IsNullOrEmpty(line))
					continue;
				bool isDirectory = line.EndsWith("/");
				if (directoriesOnly && !isDirectory)
					continue;
				items.Add(new PopupItem { Text = line, Icon = isDirectory ? VirtualTerminalPopupItemIcon.Directory : VirtualTerminalPopupItemIcon.File });
			}
			return items.ToArray();
		}

		void SetItems(int generation, PopupItem[] items)
		{
			if (_Disposed || generation != _Generation)
				return;
			_Picker.SetItemList(items ?? new PopupItem[0]);
			_Picker.SetFilter(FilterText);
		}

		void OnItemSelected(PopupItem item, Keys key)
		{
			if (item == null || _Disposed)
				return;
			Accept(item, key == Keys.Return && !_Manual);
		}

		/// <summary>Puts the chosen entry in place of the word and closes the menu.</summary>
		void Accept(PopupItem item, bool execute)
		{
			string word = Unquote(Word);
			string replacement;
			if (_Mode == ParsingMode.Default || word.StartsWith("-"))
				replacement = item.Text;
			else
			{
				int slash = word.LastIndexOf('/');
				replacement = (slash < 0 ? "" : word.Substring(0, slash + 1)) + item.Text;
			}
			replacement = QuoteIfNeeded(replacement);
			// A directory stays open for the next level; anything else ends the word.
			bool isDirectory = item.Icon == VirtualTerminalPopupItemIcon.Directory;
			if (!isDirectory && (_WordEnd >= _CommandLine.Length || _CommandLine[_WordEnd] != ' '))
				replacement += " ";

			string text = _CommandLine.Substring(0, _WordStart) + replacement + _CommandLine.Substring(Math.Min(_WordEnd, _CommandLine.Length));
			int caret = _WordStart + replacement.Length;
			CurrentState = new MenuState { Close = true };
			_Picker.Close();
			StateChanged?.Invoke(this, new CompletionFinishedArgs { Text = text, CaretOffset = caret, Execute = execute });
		}

		/// <summary>
		/// A character typed while the list is open. A blank or a slash takes the highlighted entry
		/// (the character itself is then not typed); true tells the terminal it was consumed.
		/// </summary>
		public bool TryForward(char c)
		{
			if (!IsOpen || (c != ' ' && c != '/'))
				return false;
			var item = _Picker.GetSelectedItem(false);
			if (item == null)
				return false;
			Accept(item, false);
			return true;
		}

		/// <summary>Navigation keys go to the list; Enter and Tab take the highlighted entry, Escape closes it.</summary>
		public bool DoKeyDown(KeyEventArgs e)
		{
			if (!IsOpen)
				return false;
			switch (e.KeyCode)
			{
				case Keys.Return:
				case Keys.Tab:
					var item = _Picker.GetSelectedItem(e.KeyCode == Keys.Tab);
					if (item == null)
						return false;
					Accept(item, false);
					return true;
				case Keys.Escape:
					CurrentState = new MenuState { Close = true };
					_Picker.Close();
					return true;
			}
			return _Picker.TryHandleKeyEvent(e);
		}

		/// <summary>
		/// The input line changed: <paramref name="removed"/> characters at <paramref name="offset"/>
		/// were replaced by <paramref name="inserted"/> new ones. An edit inside (or at the end of)
		/// the word narrows the list; an edit elsewhere, or one that ends the word, finishes the
		/// menu (true).
		/// </summary>
		public bool OnRecordEdited(string newText, int offset, int removed, int inserted)
		{
			if (_Disposed)
				return true;
			newText = newText ?? "";
			if (offset < _WordStart || offset > _WordEnd)
				return true;
			int newEnd = _WordEnd - removed + inserted;
			if (newEnd < _WordStart || newEnd > newText.Length)
				return true;
			string word = newText.Substring(_WordStart, newEnd - _WordStart);
			// A blank outside quotes ends the word being completed.
			if (Tokenize(word).Length > 1 || (word.Length > 0 && char.IsWhiteSpace(word[word.Length - 1]) && !word.EndsWith("\\ ")))
				return true;

			string oldDirectory = Unquote(Word);
			_CommandLine = newText;
			_WordEnd = newEnd;
			string newWord = Unquote(Word);
			// A new directory level lists that directory's entries.
			if (_Mode != ParsingMode.Default && !newWord.StartsWith("-") && DirectoryPart(oldDirectory) != DirectoryPart(newWord))
				LoadItems();
			else
				_Picker.SetFilter(FilterText);
			return false;
		}

		static string DirectoryPart(string word)
		{
			int slash = word.LastIndexOf('/');
			return slash < 0 ? "" : word.Substring(0, slash + 1);
		}

		public void Dispose()
		{
			if (_Disposed)
				return;
			_Disposed = true;
			_Picker.ItemSelected -= OnItemSelected;
			_Picker.Close();
		}
	}
}
