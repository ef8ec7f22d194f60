using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Dravidor;
using VisualGDB.Backend;
using ZalmeZa.Commands;
using VisualGDB.ProjectEngine;

static class BuildLogRegexRunner
{
	public static void ParseBuildLogs(string dir = null)
	{
		// The path is relative to the working directory. When dir is given it selects one
		// subdirectory by case-insensitive name, and null processes every subdirectory.
		foreach (var logDir in Directory.GetDirectories(@"..\..\..\InternalTests\BuildMessageRegexes"))
			if (dir == null || (Path.GetFileName(logDir).ToLower() == dir.ToLower()))
			{
				// A new session for each directory keeps each report limited to that directory's
				// own log.
				var emulation = new ParseSession();
				var parser = new BuildLogSink(null, default(BuildLogRequest), null, false, emulation);
				foreach (var line in File.ReadAllLines(Path.Combine(logDir, "log.txt")))
					parser.WriteLine(line, OutputLineType.Raw);
				parser.WriteLine("", OutputLineType.Raw);

				var dump = new ParsedLogReport()
				{
					Messages = emulation.Messages,
					Lines = emulation.Lines,
				};

				var txt = dump.ToText();

				File.WriteAllText(Path.Combine(logDir, "ParsedLog.txt"), txt);
			}
	}

	private class TagContext : BuildScopeBase, IDisposable
	{
		public void Dispose()
		{
		}

		public IDisposable Tag { get; set; }
	}

	private class MessageSink : IOperationCompletion
	{
		private ParseSession _Owner;

		public MessageSink(ParseSession owner)
		{
			_Owner = owner;
		}

		public void Cancel()
		{
			
		}

		/// <summary>
		/// Only the message itself is kept; lineNumberAfterCompleteMessage is ignored.
		/// </summary>
		public void Complete(ParsedBuildMessage message, int lineNumberAfterCompleteMessage)
		{
			_Owner.Messages.Add(message);
		}
	}

	private class ParseSession : IBuildCommandRunner, IDisposable
	{
		public List<BuildCommand> Lines = new List<BuildCommand>();
		public List<ParsedBuildMessage> Messages = new List<ParsedBuildMessage>();

		public BuildScopeBase CreateContext(BuildRequest request)
		{
			return new TagContext();
		}

		public IOperationCompletion CreateSink(BuildScopeBase context)
		{
			return new MessageSink(this);
		}

		public void Dispose()
		{
			
		}

		public void SetBuildType(VirtualProjectBuildType buildType, bool isFirst)
		{
			
		}

		/// <summary>
		/// Only the command is recorded; sink, context and customEditor are discarded.
		/// </summary>
		public void AddLine(BuildCommand command, IOperationCompletion sink, BuildScopeBase context, CommandLineAction customEditor = null)
		{
			Lines.Add(command);
		}
	}
}

public struct ParsedLogReport
{
	public List<ParsedBuildMessage> Messages;
	public List<BuildCommand> Lines;

	/// <summary>
	/// Output is a "--- Lines ---" section with one line per command, then a "--- Messages ---"
	/// section where each message appends its own text. A default ParsedLogReport has null lists,
	/// and the foreach loops would throw on them.
	/// </summary>
	public string ToText()
	{
		var sb = new StringBuilder();
		sb.AppendLine("--- Lines ---");
		foreach (var cmd in Lines)
			sb.AppendLine(cmd.ToOneLineString());
		sb.AppendLine("--- Messages ---");
		foreach (var msg in Messages)
			msg.AppendTo(sb);
		return sb.ToString();
	}
}
