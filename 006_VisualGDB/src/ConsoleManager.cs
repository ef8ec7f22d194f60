using BSPEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The consoles of a debug session (the program's output, the debugger stub, terminals...), one
/// per kind. The output window lists them and switches to a console when it becomes the best one
/// to show.
/// </summary>
public class ConsoleManager
{
	/// <summary>
	/// The kind of a console; Unknown (0) marks "no console".
	/// </summary>
	public enum ConsoleType
	{
		Unknown = 0,
		Main,
		ProgramOutput,
		DebugOutput,
		Output,
		GdbServer,
		Terminal,
	}

	/// <summary>
	/// Where the output of a console comes from.
	/// </summary>
	public enum MessageSource
	{
		Debugger,
		GdbStub,
		RelativeToStandardGDBDataSource,
		/// <summary>
		/// Messages of the debug session itself (e.g. that the program console was not created).
		/// </summary>
		Info,
	}

	public struct ConsoleEntry
	{
		public ConsoleType type;
		public MessageSource source;
		public OutputLineRecord console;

		public override string ToString() => type.ToString();
	}

	public delegate void ConsoleChangedHandler(ConsoleType type, OutputLineRecord console);

	/// <summary>
	/// Raised when a console is added or replaced, with the console that is now best to show.
	/// </summary>
	public event ConsoleChangedHandler ConsoleChanged;

	readonly List<ConsoleEntry> _Consoles = new List<ConsoleEntry>();

	public ConsoleEntry[] Consoles
	{
		get
		{
			lock (_Consoles)
				return _Consoles.ToArray();
		}
	}

	public bool NoOutput
	{
		get
		{
			lock (_Consoles)
				return _Consoles.Count == 0;
		}
	}

	/// <summary>
	/// Adds the console of the given kind, replacing an earlier console of that kind.
	/// </summary>
	public void RegisterConsole(ConsoleType type, MessageSource source, ITerminalSession console, IConsoleOutputClassifier classifier)
	{
		var record = new OutputLineRecord { Info = console, Classifier = classifier };
		lock (_Consoles)
		{
			_Consoles.RemoveAll(c => c.type == type);
			_Consoles.Add(new ConsoleEntry { type = type, source = source, console = record });
		}
		ConsoleChanged?.Invoke(type, record);
	}

	/// <summary>Forgets every console (the session that showed them has ended).</summary>
	public void Clear()
	{
		lock (_Consoles)
			_Consoles.Clear();
	}

	/// <summary>
	/// The console of the given kind; an empty record when there is none.
	/// </summary>
	public OutputLineRecord GetConsole(ConsoleType type)
	{
		lock (_Consoles)
			return _Consoles.FirstOrDefault(c => c.type == type).console;
	}
}
