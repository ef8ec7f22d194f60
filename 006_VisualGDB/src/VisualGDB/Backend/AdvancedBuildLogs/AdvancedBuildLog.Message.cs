/*
 * Represents one build diagnostic inside AdvancedBuildLog. It is created pending, lines are
 * attached to it through AppendLine, and it becomes final once Complete receives the parsed record
 * or Cancel abandons it. Complete derives display state from the record: the entity kind from the
 * first note, whether details exist, and a translation-unit suffix. It then hands the message to
 * the log's OnMessageCompleted, which stores it, assigns its list position and releases its lines,
 * and finally invokes the per-message callback. Most read-only properties read straight from
 * Record, so they need Complete to have run first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using MeldeTia.Tools;
using VelmeNex.WPF.Basics;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
	public partial class AdvancedBuildLog : NotifyPropertyChangedImpl
	{
		public class Message : NotifyPropertyChangedImpl, IOperationCompletion
		{
			AdvancedBuildLog _Log;
			public readonly Scope Scope;
			readonly Action<Message> _MessageCompleted;
			public readonly ProjectInfo ProjectScope;

			public bool IsError => Type == ParsedBuildMessageType.Error;

			/// <summary>
			/// Stays int.MaxValue until Complete stores the index returned by OnMessageCompleted.
			/// </summary>
			public int OriginalOrder { get; private set; } = int.MaxValue;

			/// <summary>
			/// Shared with every other completed message at the same valid source location; set by
			/// OnMessageCompleted.
			/// </summary>
			public RedundantMessageGroup Group;

			public Message(AdvancedBuildLog advancedBuildLog, Scope scope, ProjectInfo projectScope, Action<Message> messageCompleted)
			{
				_Log = advancedBuildLog;
				Scope = scope;
				_MessageCompleted = messageCompleted;
				ProjectScope = projectScope;
			}

			/// <summary>
			/// Marks the message done without a record and detaches it from all of its uncommitted
			/// lines (int.MaxValue as the count). FlushLines can then commit those lines as plain
			/// output, and the message never enters the completed list.
			/// </summary>
			public void Cancel()
			{
				IsCompleted = true;
				_Log.RollBackLines(this, int.MaxValue);
				_Log.FlushLines();
			}

			public void Complete(ParsedBuildMessage message, int linesToRollBack)
			{
				// Record is replaced even on a repeat call, but the counting and callbacks below
				// run only on the first Complete.
				Record = message;

				if (IsCompleted)
					return;

				IsCompleted = true;

				if (!message.Locations.IsNullOrEmpty())
					HasDetails = true;
				if (!message.Notes.IsNullOrEmpty())
				{
					var type = message.Notes[0];
					// The first note's detail picks the entity kind, and its Symbol feeds
					// EntityName; the remaining notes form DisambiguationStack.
					switch (type.Detail)
					{
						case "function":
						case "method":
							EntityType = MessageEntityType.Method;
							break;
						case "instantiation of":
							EntityType = MessageEntityType.Template;
							break;
						default:
							EntityType = MessageEntityType.Unknown;
							break;
					}

					if (message.Notes.Length > 1)
						HasDetails = true;
				}

				// When the scope's request name and the message's file differ by file name
				// (case-insensitive), the suffix names the unit. For example, scope main.cpp with
				// a message in util.h gives "(main.cpp)".
				var suffix = Scope?.Info.Name;
				if (suffix != null && message.Location.File != null && StringComparer.InvariantCultureIgnoreCase.Compare(PathHelper.GetFileName(suffix), PathHelper.GetFileName(message.Location.File)) != 0)
					TranslationUnitInfo = "(" + PathHelper.GetFileName(suffix) + ")";

				// Runs only after the display fields above are set, because the log starts
				// counting, grouping and flushing lines from here.
				OriginalOrder = _Log.OnMessageCompleted(this, linesToRollBack);
				_MessageCompleted?.Invoke(this);
			}

			public ParsedBuildMessageType Type => (Record.MessageType);

			public string ProjectName => ProjectScope?.Name;

			public string Description => (Record.Body);

			/// <summary>
			/// The first message of a group is not redundant; only later ones at the same location
			/// are, and HideRedundantMessages hides those.
			/// </summary>
			public bool IsRedundant => Group != null && !ReferenceEquals(Group.Messages[0], this);

			public string EntityName => Record.Notes?.FirstOrDefault().Symbol;

			public MessageEntityType EntityType { get; private set; }

			public string FileName => PathHelper.GetFileName(Record.Location.File);

			public SourceLocation4[] InclusionStack => (Record.Locations);

			public IEnumerable<MessageNote> DisambiguationStack => Record.Notes?.Skip(1);

			public ParsedBuildMessage Record { get; private set; }
			public bool HasDetails { get; private set; }
			public string TranslationUnitInfo { get; private set; }
			public bool IsCompleted { get; private set; }

			bool _ShowDetails;

			public bool ShowDetails
			{
				get { return _ShowDetails; }
				set
				{
					_ShowDetails = value;
					OnPropertyChanged(nameof(ShowDetails));
				}
			}

			public string LineNumberText => (Record.Location.File == null || Record.Location.Position.Line < 0) ? "" : (Record.Location.Position.Line + 1).ToString();
		}

		public enum MessageEntityType
		{
			None,
			Method,
			Template,
			Unknown
		}
	}
}
