using System;
using System.ComponentModel.Design;
using System.Globalization;
using EnvDTE;
using VisualGDBExtensibility.LiveWatch;

/// <summary>
/// A menu command that works on the running debug session: adding the expression selected in the
/// editor to Visual Watch or Live Watch, switching stepping over interrupts, and restarting the
/// device. The session manager turns it on (Available) and hands it the session it acts on
/// (SessionWrapper); it is shown only in the IDE's debugging context.
/// </summary>
internal class DebugSessionMenuCommand : ExecutableMenuCommand
{
	/// <summary>The IDE's debugging UI context: the commands show only while debugging.</summary>
	const string DebuggingContext = "{ADFC4E61-0397-11D1-9F4E-00A0C911004F}";

	// The IDs take the next free values after the highest ID the package's code uses (4440).
	internal const CommandGroupId AddVisualWatchId = (CommandGroupId)4441;
	internal const CommandGroupId AddLiveVariableId = (CommandGroupId)4442;
	internal const CommandGroupId StepOverInterruptsId = (CommandGroupId)4443;
	internal const CommandGroupId RestartDeviceId = (CommandGroupId)4444;

	readonly AddInController _Controller;
	readonly Action<DebugSessionMenuCommand> _Action;
	readonly Func<DebugSession, bool> _AppliesTo;
	readonly Func<DebugSession, bool> _IsChecked;
	bool _Available;
	DebugSession _SessionWrapper;

	/// <summary>
	/// The command starts unavailable. appliesTo decides from the session handed to it whether it
	/// is offered (null: as Available says); isChecked gives its check mark.
	/// </summary>
	public DebugSessionMenuCommand(AddInController controller, CommandGroupId id, Action<DebugSessionMenuCommand> action, Func<DebugSession, bool> appliesTo = null, Func<DebugSession, bool> isChecked = null)
		: base(controller.Package, new CommandID(typeof(CommandGroupId).GUID, (int)id), DebuggingContext)
	{
		_Controller = controller;
		_Action = action ?? throw new ArgumentNullException(nameof(action));
		_AppliesTo = appliesTo;
		_IsChecked = isChecked;
		_Available = false;
		UpdateState();
	}

	/// <summary>Whether the command can be used in the current session.</summary>
	public bool Available
	{
		get { return _Available; }
		set
		{
			_Available = value;
			UpdateState();
		}
	}

	/// <summary>
	/// The session the command acts on (null when no session runs); a command with a session
	/// condition becomes available when the session meets it.
	/// </summary>
	public DebugSession SessionWrapper
	{
		get { return _SessionWrapper; }
		set
		{
			_SessionWrapper = value;
			if (_AppliesTo != null)
				_Available = value != null && _AppliesTo(value);
			UpdateState();
		}
	}

	public AddInController Controller => _Controller;

	void UpdateState()
	{
		IsVisibleRequested = _Available;
		Enabled = _Available;
		Checked = _Available && _IsChecked != null && _SessionWrapper != null && _IsChecked(_SessionWrapper);
	}

	public override void Execute()
	{
		if (!_Available)
			return;
		_Action(this);
		UpdateState();
	}

	/// <summary>The text selected in the active editor, or the word at the caret when nothing is selected; null when there is none.</summary>
	public string GetSelectedExpression()
	{
		var selection = _Controller.HostDte.ActiveDocument?.Selection as TextSelection;
		if (selection == null)
			return null;
		string text = selection.Text;
		if (string.IsNullOrWhiteSpace(text))
		{
			var start = selection.ActivePoint.CreateEditPoint();
			var end = selection.ActivePoint.CreateEditPoint();
			start.WordLeft(1);
			end.WordRight(1);
			text = start.GetText(end);
		}
		text = text?.Trim();
		return string.IsNullOrEmpty(text) ? null : text;
	}

	/// <summary>Adds the selected expression to Visual Watch.</summary>
	public static void AddSelectionToVisualWatch(DebugSessionMenuCommand command)
	{
		string expression = command.GetSelectedExpression() ?? throw new Exception("Select an expression to add to Visual Watch");
		var host = command.Controller.outputPaneManager as DebuggerToolHost ?? throw new Exception("The debugger host is not available");
		host.AddVisualWatch(expression);
	}

	/// <summary>
	/// Adds the selected variable to Live Watch: its address is evaluated by the IDE's debugger
	/// ("&amp;(expression)"), as Live Watch reads the variable's memory while the target runs.
	/// </summary>
	public static void AddSelectionToLiveWatch(DebugSessionMenuCommand command)
	{
		string expression = command.GetSelectedExpression() ?? throw new Exception("Select a variable to add to Live Watch");
		var result = command.Controller.HostDte.Debugger.GetExpression("&(" + expression + ")", false, 5000);
		if (result == null || !result.IsValidValue)
			throw new Exception("Cannot evaluate the address of " + expression);
		ulong address = ParseAddress(result.Value) ?? throw new Exception("Cannot read the address of " + expression + " from '" + result.Value + "'");
		var host = command.Controller.outputPaneManager as DebuggerToolHost ?? throw new Exception("The debugger host is not available");
		host.AddLiveWatch(expression, expression, address, default(ScalarVariableType));
	}

	/// <summary>The first hexadecimal (0x...) or decimal number of a debugger value such as "0x20000010 &lt;counter&gt;".</summary>
	internal static ulong? ParseAddress(string value)
	{
		if (string.IsNullOrEmpty(value))
			return null;
		foreach (var token in value.Split(new[] { ' ', '\t', '{', '}', '(', ')', '<', '>' }, StringSplitOptions.RemoveEmptyEntries))
		{
			if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && ulong.TryParse(token.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
				return hex;
			if (ulong.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var dec))
				return dec;
		}
		return null;
	}

	/// <summary>Switches stepping over interrupts of the session.</summary>
	public static void ToggleStepOverInterrupts(DebugSessionMenuCommand command)
	{
		var session = command.SessionWrapper ?? throw new Exception("No debug session is active");
		session.SupportsStepOverInterrupts = !session.SupportsStepOverInterrupts;
	}

	/// <summary>Resets the device through the debug stub and starts the program again.</summary>
	public static void RestartDevice(DebugSessionMenuCommand command)
	{
		var backend = command.SessionWrapper?.Backend as EspIdfDebugSettings ?? throw new Exception("The session's device cannot be restarted");
		backend.BringToStartPoint(true);
	}
}
