/*
 * Recognizes Ninja progress lines and opens a NinjaProgressParser context for each one. The
 * context reads its first progress line to learn the tool, source and output file, and for GCC
 * compile lines it builds a command action from the template. Later non-progress lines are scanned
 * for a failed-command marker; the next line after the marker is parsed as a command and returned
 * as an action.
 */
using System;
using System.Collections.Generic;
using ZalmeZa.Commands;
using static VisualGDB.Backend.RegularExpressionCollection;
using VisualGDB.Interfaces;
using MeldeTia.Tools;

internal class NinjaProgressFactory : BuildMessageParserBase, ISymbolResolver
{
	/// <summary>
	/// May be null; when set, each action starts as a clone of it, and otherwise as a new
	/// CommandLineAction.
	/// </summary>
	private readonly CommandLineAction _TemplateAction;

	public NinjaProgressFactory(BuildMessageRegexes regexes, CommandLineAction templateAction)
		: base(regexes)
	{
		_TemplateAction = templateAction;
	}

	public int Priority => 1000;

	public BuildContext Resolve(string line, ref WrappedString text)
	{
		if (BuildPatterns.Ninja.ProgressMessage.IsMatch(line))
			return new NinjaProgressParser(this);
		return null;
	}

	private class NinjaProgressParser : BuildContext
	{
		private NinjaProgressFactory _Owner;
		private BuildRequest _Request;
		private bool _Started;
		private CommandState _State;

		public NinjaProgressParser(NinjaProgressFactory owner)
		{
			_Owner = owner;
		}

		BuildRequest BuildContext.Request => _Request;

		public LoadMode ParseLine(string line, out CommandLineAction action)
		{
			action = null;

			RegexMatch match = _Owner.BuildPatterns.Ninja.ProgressMessage.Match(line);
			// Non-progress lines only matter after the first progress line, when they feed the
			// failure-collection state.
			if (!match.Success)
			{
				if (_Started)
					HandleOtherLine(line, ref action);
				return LoadMode.Disabled;
			}

			// A second progress line returns Enabled without changing the request.
			if (_Started)
				return LoadMode.Enabled;

			_Started = true;

			SizeFormatter.ParsedCommand parsedCommand = SizeFormatter.ParseCommandLine(match.Groups[1].Value);
			// The tool name is lowercased and prefixed with "-", so both a bare GCC.EXE and a
			// prefixed cross compiler name end in "-gcc".
			string toolName = "-" + PathHelper.GetFileNameWithoutExtension(parsedCommand.Command).ToLower();

			if (toolName.EndsWith("-gcc") || toolName.EndsWith("-g++"))
			{
				_Request.ToolType = ParsedBuildToolType.GCC;
				List<string> args = SizeFormatter.SplitArguments(parsedCommand.Arguments);
				for (int i = 0; i < args.Count; i++)
				{
					// The argument after -c is the source file unless it starts with "-", and the
					// argument after -o is the output file. A trailing -c or -o is ignored, and a
					// repeated flag overwrites the earlier value.
					if (args[i] == "-c" && i < args.Count - 1 && !args[i + 1].StartsWith("-"))
						_Request.SourceFile = args[i + 1];
					if (args[i] == "-o" && i < args.Count - 1)
						_Request.OutputFile = args[i + 1];
				}

				_Request.Command = action = CreateAction(parsedCommand.Command, parsedCommand.Arguments);
			}
			else if ((match = _Owner.BuildPatterns.Ninja.NonVerboseScopeMessage.Match(line)).Success)
			{
				_Request.OutputFile = match.Groups[3].Value;
			}
			else if ((match = _Owner.BuildPatterns.Ninja.NonVerboseLinkScopeMessage.Match(line)).Success)
			{
				_Request.OutputFile = match.Groups[3].Value;
				_Request.ToolType = ParsedBuildToolType.GCCLD;
			}

			return LoadMode.Disabled;
		}

		private CommandLineAction CreateAction(string command, string arguments)
		{
			CommandLineAction action = _Owner._TemplateAction?.Clone() ?? new CommandLineAction();
			action.Command = command;
			action.Arguments = arguments;
			return action;
		}

		private void HandleOtherLine(string line, ref CommandLineAction action)
		{
			// Idle waits for the failed-command marker. The next non-progress line is then parsed
			// as the failing command and returned as the action, and the state goes back to Idle.
			switch (_State)
			{
				case CommandState.Idle:
					if (_Owner.BuildPatterns.Ninja.FailedCommandLineMessage.IsMatch(line))
						_State = CommandState.CollectingFailure;
					return;
				case CommandState.CollectingFailure:
					SizeFormatter.ParsedCommand parsedCommand = SizeFormatter.ParseCommandLine(line);
					_State = CommandState.Idle;
					action = CreateAction(parsedCommand.Command, parsedCommand.Arguments);
					return;
			}
		}

		private enum CommandState
		{
			Idle,
			CollectingFailure,
		}
	}
}
