using VisualGDB.Builder;
using VisualGDB.ProjectEngine;
using ZalmeZa.Commands;

/// <summary>
/// Frames that an inline build client sends to the process that hosts the advanced build log:
/// [int kind][int payload length][serialized body], the body being one of MessageBodies.
/// Object ids name the log scopes and completion handles that the client opened.
/// </summary>
public static class AdvancedBuildMessageProtocol
{
	public enum MessageKind
	{
		StartLog,
		ConnectLog,
		DeleteLog,
		Logger_SetCompilerFlag,
		Logger_CommandExecuted,
		Watcher_HandleAbort,
		Watcher_Complete,
	}

	public static class MessageBodies
	{
		/// <summary>Opens a log scope for a request under ObjectId.</summary>
		public class IoStreamForwarderCreationParams
		{
			public int ObjectId;
			public BuildRequest Request;
		}

		/// <summary>Opens a completion handle InputLogObjectId in the scope OutputLogObjectId (0: none).</summary>
		public class IoStreamForwarderConnectionParams
		{
			public int InputLogObjectId;
			public int OutputLogObjectId;
		}

		public class IoStreamForwarderDeletionParams
		{
			public int ObjectId;
		}

		public class CompilerFlagForwardingParams
		{
			public VirtualProjectBuildType buildType;
			public bool value;
		}

		/// <summary>A command that ran, with its completion handle and scope (0: none).</summary>
		public class CommandCompletionParams
		{
			public BuildCommand command;
			public int completionHandle;
			public int contextHandle;
			public CommandLineAction action;
		}

		public class IoWatcherHandleDeletionParams
		{
			public int watcherHandle;
		}

		public class IoWatcherCompletionParams
		{
			public int watcherHandle;
			public ParsedBuildMessage message;
			public int exitCode;
		}
	}
}
