/*
 * Collects a build's output as text lines and parsed diagnostics, and publishes both to the UI
 * through a WPF dispatcher. AppendLine keeps lines tied to a pending message or scope in an
 * uncommitted list. FlushLines moves them to the permanent list once those complete, so
 * SynchronizeToDocument shows permanent lines first and pending ones after. Completed messages are
 * counted, grouped by location and kept in order, and the filter and sort settings derive
 * FilteredMessages from them. Update events are throttled: producers post only a few deliveries
 * between heavy timer ticks, and the timer delivers the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using MeldeTia.Tools;
using ZalmeZa;
namespace VisualGDB.Backend.AdvancedBuildLogs
{
	public partial class AdvancedBuildLog : NotifyPropertyChangedImpl
	{
		readonly Dispatcher _Dispatcher;
		public BuildLogCategory Category { get; }
		public AdvancedBuildSummary Summary { get; }

		public object Tag;

		DispatcherTimer _UpdateTimer;
		bool _Completed;
		/// <summary>
		/// Counts timer ticks down to the next heavy delivery, which happens every fifth tick,
		/// about every 750 ms at the 150 ms interval.
		/// </summary>
		int _HeavyTimerEventCountdown;

		public AdvancedBuildLog(Dispatcher dispatcher, AdvancedBuildSummary summary, BuildLogCategory category, bool noAutoActivation = false)
		{
			Summary = summary;
			_Dispatcher = dispatcher;
			Category = category;
			NoAutoActivation = noAutoActivation;
			// ContextIdle priority lets ticks wait until the dispatcher has finished
			// higher-priority work.
			_UpdateTimer = new DispatcherTimer(DispatcherPriority.ContextIdle, dispatcher) { Interval = TimeSpan.FromMilliseconds(150), IsEnabled = true };
			_UpdateTimer.Tick += _UpdateTimer_Tick;
		}

		public override string ToString()
		{
			return base.ToString();
		}

		/// <summary>
		/// Ends the build. External tasks are imported as messages only after a successful build
		/// with no errors. The timer is then stopped and one final round of events is delivered
		/// directly.
		/// </summary>
		public void Complete(BuildCompletionReason reason, IItemSource externalTasks)
		{
			_Completed = true;
			Summary.OutputStatisticsToLog(this);
			Summary.Complete();
			if (reason == BuildCompletionReason.Successful && externalTasks != null && _MessageCounts.ErrorCount == 0)
			{
				try
				{
					ParsedBuildMessage[] tasks = externalTasks.Items.ToArray();
					if (!tasks.IsNullOrEmpty())
					{
						foreach (var task in tasks)
						{
							// Each external item becomes a scope-less message that is completed at
							// once, with no lines to roll back.
							var msg = CreatePendingMessage(null, null, null);
							msg?.Complete(task, 0);
						}

						// Refreshes FilteredMessages once on the calling thread after all imports.
						ApplyMessageFilters();
					}
				}
				catch (Exception ex)
				{
					Logger.ExceptionLogger.LogException(ex, "failed to import external errors");
				}
			}

			_UpdateTimer.Stop();
			// With _Completed set and the timer stopped, any later RaiseUpdatedEvent posts a
			// delivery immediately.
			DoDeliverUpdateEvents();
		}


		/// <summary>
		/// Posts work to the UI dispatcher asynchronously; any exception thrown by the action is
		/// swallowed.
		/// </summary>
		void BeginInvoke(Action ac)
		{
			_Dispatcher.BeginInvoke((Action)(() =>
			{
				try
				{
					ac();
				}
				catch
				{
				}
			}));
		}

		public bool Completed => _Completed;
		public readonly bool NoAutoActivation;

		/// <summary>
		/// Holds the first completed message seen at each valid source location; later messages at
		/// that location join its RedundantMessageGroup.
		/// </summary>
		Dictionary<SourceLocation4,Message> _FirstMessagePerLocation = new Dictionary<SourceLocation4, Message>();
		/// <summary>
		/// Also serves as the lock for grouping and counting in OnMessageCompleted.
		/// </summary>
		protected List<Message> _CompletedMessages = new List<Message>();
		int _UpdatesSinceTimerTick;
		int _MessageUpdatePending;
		/// <summary>
		/// Up to two producer deliveries are posted per timer period; further ones wait for the
		/// next heavy tick, which resets the count.
		/// </summary>
		const int MaxUpdatesSinceTimerTick = 2;

		/// <summary>
		/// Records a completed message and returns its index in _CompletedMessages, which becomes
		/// its OriginalOrder. An overriding message replaces the earlier one in place and keeps the
		/// old position; any other message is appended.
		/// </summary>
		int OnMessageCompleted(Message message, int linesToRollBack)
		{
			int messageIndex;
			lock (_CompletedMessages)
			{
				var overridenMessage = message.Scope?.GetOverriddenMessage(message);
				if (overridenMessage != null)
				{
					// Stays 0 if the overridden message is not found in the list.
					messageIndex = 0;

					for (int i = 0; i < _CompletedMessages.Count; i++)
						if (ReferenceEquals(_CompletedMessages[i], overridenMessage))
						{
							_CompletedMessages[i] = message;
							messageIndex = i;
						}

					// The replaced message leaves its redundancy group, so it no longer affects
					// IsRedundant of the remaining members.
					if (overridenMessage.Group != null)
						overridenMessage.Group.Messages.Remove(overridenMessage);
				}
				else
				{
					messageIndex = _CompletedMessages.Count;
					_CompletedMessages.Add(message);
				}

				// For example, with two errors at the same file and line, both raise
				// _MessageCounts.ErrorCount. Only the first raises _UniqueMessageCounts, and the
				// second joins a group created around the first.
				bool isFirstOccurrence = true;
				var rec = message.Record;
				if (rec.Location.IsValid)
				{
					Message firstMessage;
					if (_FirstMessagePerLocation.TryGetValue(message.Record.Location, out firstMessage))
					{
						if (firstMessage.Group == null)
							firstMessage.Group = new RedundantMessageGroup(firstMessage);
						message.Group = firstMessage.Group;
						message.Group.Messages.Add(message);
						isFirstOccurrence = false;
					}
					else
						_FirstMessagePerLocation[message.Record.Location] = message;
				}

				_MessageCounts.Increment(message.Record.MessageType);
				if (isFirstOccurrence)
					_UniqueMessageCounts.Increment(message.Record.MessageType);

				OnPropertyChanged(nameof(HasErrors));
				OnPropertyChanged(nameof(HasAnyMessages));
			}

			// Detaches that many of the newest lines from this message so they commit as ordinary
			// output. FlushLines(true) then flags the message list for refresh on the next
			// delivery.
			if (linesToRollBack > 0)
				RollBackLines(message, linesToRollBack);

			FlushLines(true);
			return messageIndex;
		}

		public bool AllProjectsSkipped { get; private set; }

		public void OnAllProjectsSkipped()
		{
			AllProjectsSkipped = true;
		}

		/// <summary>
		/// Walks uncommitted lines from newest to oldest and clears the message association on
		/// matching lines until the count runs out.
		/// </summary>
		void RollBackLines(Message message, int linesToRollBack)
		{
			lock (_LineSync)
			{
				for (var cur = _UncommittedLines.Last; cur != null; cur = cur.Previous)
				{
					if (ReferenceEquals(cur.Value.AssociatedMessage, message))
					{
						var line = cur.Value;
						line.AssociatedMessage = null;
						// Line is a struct, so the modified copy must be written back into the
						// node.
						cur.Value = line;
						linesToRollBack--;
						if (linesToRollBack <= 0)
							return;
					}
				}
			}
		}

		public Message[] AllMessages
		{
			get
			{
				// Takes a snapshot of the completed messages that pass the current filters, under
				// the same lock that guards additions.
				lock (_CompletedMessages)
					return _CompletedMessages.ArrayWhere(MatchesFilter);
			}
		}

		void ApplyMessageFilters()
		{
			var messages = AllMessages;

			// OriginalOrder without error priority needs no sort, because list positions already
			// equal the OriginalOrder indices.
			if (_SortMode != MessageSortMode.OriginalOrder || PrioritizeErrors)
			{
				var list = messages.ToList();
				list.Sort(CompareMessagesForSorting);
				messages = list.ToArray();
			}

			FilteredMessages = messages;
		}

		/// <summary>
		/// Errors come first when PrioritizeErrors is set, whatever the direction. The chosen key
		/// then applies, negated when _SortBackwards is set. OriginalOrder returns early, so it is
		/// never reversed.
		/// </summary>
		int CompareMessagesForSorting(Message x, Message y)
		{
			if (PrioritizeErrors && x.IsError != y.IsError)
			{
				if (x.IsError)
					return -1;
				else
					return 1;
			}

			int result;
			switch (_SortMode)
			{
				case MessageSortMode.Entity:
					result = StringComparer.InvariantCultureIgnoreCase.Compare(x.EntityName, y.EntityName);
					break;
				case MessageSortMode.Project:
					result = StringComparer.InvariantCultureIgnoreCase.Compare(x.ProjectName, y.ProjectName);
					break;
				case MessageSortMode.FileLine:
					result = StringComparer.InvariantCultureIgnoreCase.Compare(x.Record.Location.File, y.Record.Location.File);
					if (result == 0)
						result = x.Record.Location.Position.Line - y.Record.Location.Position.Line;
					break;
				case MessageSortMode.Description:
					result = StringComparer.InvariantCultureIgnoreCase.Compare(x.Description, y.Description);
					break;
				default:
					return x.OriginalOrder - y.OriginalOrder;
			}

			if (_SortBackwards)
				result = -result;
			return result;
		}

		bool MatchesFilter(Message msg)
		{
			// Message types other than these three are never filtered by type.
			switch (msg.Type)
			{
				case ParsedBuildMessageType.Error:
					if (!ShowErrors)
						return false;
					break;
				case ParsedBuildMessageType.Warning:
					if (!ShowWarnings)
						return false;
					break;
				case ParsedBuildMessageType.Note:
					if (!ShowNotes)
						return false;
					break;
			}

			if (HideRedundantMessages && msg.IsRedundant)
				return false;

			if (!string.IsNullOrEmpty(MessageFilter))
				if (msg.Record.Body.IndexOf(MessageFilter, StringComparison.InvariantCultureIgnoreCase) == -1)
					return false;

			// A null selection matches every project, as does the entire-solution filter.
			if (_SelectedProjectScope?.IsMatch(msg.ProjectScope) == false)
				return false;

			return true;
		}

		public Message[] FilteredMessages
		{
			get { return _FilteredMessages; }
			set
			{
				_FilteredMessages = value;
				OnPropertyChanged(nameof(FilteredMessages));
			}
		}

		/// <summary>
		/// Messages[0] is the first message seen at the location; IsRedundant is true for every
		/// other member.
		/// </summary>
		public class RedundantMessageGroup
		{
			public readonly List<Message> Messages = new List<Message>();

			public RedundantMessageGroup(Message contents)
			{
				Messages.Add(contents);
			}
		}

		public Message CreatePendingMessage(Scope scope, ProjectInfo project, Action<Message> messageCompleted)
		{
			return new Message(this, scope, project, messageCompleted);
		}

		public Scope CreateBuildScope(BuildRequest scopeInfo, Action<Scope> disposeAction = null) => new Scope(this, scopeInfo, disposeAction);

		public enum BuildLogCategory
		{
			Configuration,
			Build,
			MaxValue = Build
		}

		/// <summary>
		/// Counts the project filters other than the entire-solution entry. It is true only with
		/// two or more projects, and false before any project is seen.
		/// </summary>
		public bool HasMultipleProjects => ProjectScopes?.Except(new[] {_AllProjectsScope}).Count() > 1;

		Dictionary<string, ProjectFilter> _AllFilters = new Dictionary<string, ProjectFilter>();
		/// <summary>
		/// A null name matches every project; this filter is always placed first in ProjectScopes.
		/// </summary>
		ProjectFilter _AllProjectsScope = new ProjectFilter(null);
		ProjectFilter[] _ProjectScopes;

		public ProjectFilter[] ProjectScopes
		{
			get { return _ProjectScopes; }
			private set
			{
				_ProjectScopes = value;
				OnPropertyChanged(nameof(ProjectScopes));
				OnPropertyChanged(nameof(HasMultipleProjects));
			}
		}

		ProjectFilter _SelectedProjectScope;

		public ProjectFilter SelectedProjectScope
		{
			get { return _SelectedProjectScope; }
			set
			{
				_SelectedProjectScope = value;
				OnPropertyChanged(nameof(SelectedProjectScope));
				ApplyProjectFilters();
			}
		}

		void ApplyProjectFilters()
		{
			ApplyMessageFilters();
			Updated?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Adds a filter the first time a project name appears in the output. If nothing is
		/// selected yet, it selects the entire-solution filter, whose setter reapplies the filters
		/// and raises Updated.
		/// </summary>
		void RememberProjectScope(ProjectInfo scope)
		{
			var s = scope?.Name;
			if (s == null)
				return;
			lock (_AllFilters)
			{
				if (_AllFilters.ContainsKey(s))
					return;
				_AllFilters[s] = new ProjectFilter(s);
				ProjectScopes = _AllFilters.Values.PrependSlow(_AllProjectsScope).ToArray();
				if (SelectedProjectScope == null)
					SelectedProjectScope = _AllProjectsScope;
			}
		}


		/// <summary>
		/// Appends one output line. Lines tied to a message or a scope wait in _UncommittedLines
		/// until both are completed; all other lines become permanent at once.
		/// </summary>
		public void AppendLine(BuildCommand line, ProjectInfo project, Message associatedMessage, Scope associatedScope, CommandLineAction associatedCmdLine = null)
		{
			// Only the first call swaps _IsEmpty from 1 to 0, so FirstLineAdded fires once.
			if (Interlocked.Exchange(ref _IsEmpty, 0) != 0)
				FirstLineAdded?.Invoke(this, EventArgs.Empty);

			RememberProjectScope(project);

			lock (_LineSync)
			{
				// The sequence number advances each time the associated message changes, so
				// consecutive lines of one message share a number.
				if (!ReferenceEquals(_LastMessage, associatedMessage) && associatedMessage != null)
				{
					_LastMessage = associatedMessage;
					_MessageSequenceNumber++;
				}

				if (associatedMessage != null || associatedScope != null)
					_UncommittedLines.AddLast(new Line(line, project, associatedMessage, associatedScope, associatedCmdLine, _MessageSequenceNumber));
				else
					_PermanentLines.Add(new Line(line, project, associatedMessage, associatedScope, associatedCmdLine, _MessageSequenceNumber));
			}

			RaiseUpdatedEvent();
		}


		public struct Line
		{
			public BuildCommand Data;

			public Message AssociatedMessage;
			public Scope AssociatedScope;
			public int MessageSequenceNumber;
			public ProjectInfo Project;

			public CommandLineAction AssociatedCommandLine;

			public Line(BuildCommand line, ProjectInfo project, Message associatedMessage, Scope associatedScope, CommandLineAction cmdLine, int messageSequenceNumber)
			{
				Data = line;
				Project = project;
				AssociatedCommandLine = cmdLine;
				AssociatedMessage = associatedMessage;
				AssociatedScope = associatedScope;
				MessageSequenceNumber = messageSequenceNumber;
			}

			public override string ToString()
			{
				string result = "";
				if (AssociatedMessage?.IsCompleted == false)
					result = "[PENDING MSG] ";
				if (AssociatedScope?.IsCompleted == false)
					result += "[PENDING SCOPE] ";
				return result + Data;
			}
		}

		Message _LastMessage;
		int _MessageSequenceNumber;
		List<Line> _PermanentLines = new List<Line>();
		LinkedList<Line> _UncommittedLines = new LinkedList<Line>();
		object _LineSync = new object();

		public EventHandler FirstLineAdded;
		int _IsEmpty = 1;

		/// <summary>
		/// The messagesChanged flag is kept even when this delivery is throttled, so the next
		/// delivery still refreshes filters and counts.
		/// </summary>
		private void RaiseUpdatedEvent(bool messagesChanged = false)
		{
			if (messagesChanged)
				_MessageUpdatePending = 1;

			if (!_Completed && Interlocked.Increment(ref _UpdatesSinceTimerTick) > MaxUpdatesSinceTimerTick)
				return;
			BeginInvoke(DoDeliverUpdateEvents);
		}

		void _UpdateTimer_Tick(object sender, EventArgs e)
		{
			try
			{
				// While the build runs, a heavy tick delivers only if producers raised any update
				// since the previous heavy tick.
				if (!_Completed && Interlocked.Decrement(ref _HeavyTimerEventCountdown) <= 0)
				{
					if (Interlocked.Exchange(ref _UpdatesSinceTimerTick, 0) != 0)
						DoDeliverUpdateEvents();
					_HeavyTimerEventCountdown = 5;
				}

				// Runs on every tick, heavy or not.
				Summary.RefreshTimeSuffix();
			}
			catch (Exception ex)
			{
				Logger.ExceptionLogger.LogException(ex, "failed to process build log events");
			}
		}

		/// <summary>
		/// Always raises Updated; the message list and counts are recomputed only when a flush
		/// flagged message changes.
		/// </summary>
		private void DoDeliverUpdateEvents()
		{
			Updated?.Invoke(this, EventArgs.Empty);
			if (Interlocked.Exchange(ref _MessageUpdatePending, 0) != 0)
			{
				ApplyMessageFilters();
				OnPropertyChanged(nameof(MessageCounts));
			}
		}

		MessageSortMode _SortMode;
		bool _SortBackwards;

		/// <summary>
		/// Choosing the current mode again toggles the direction; a new mode or OriginalOrder
		/// starts ascending.
		/// </summary>
		public void SortBy(MessageSortMode mode)
		{
			if (mode == MessageSortMode.OriginalOrder)
			{
				_SortBackwards = false;
				_SortMode = mode;
			}
			else if (mode == _SortMode)
				_SortBackwards = !_SortBackwards;
			else
			{
				_SortBackwards = false;
				_SortMode = mode;
			}

			ApplyMessageFilters();
		}

		/// <summary>
		/// Moves each uncommitted line whose message and scope are both completed or absent into
		/// the permanent list, and keeps the rest pending in order.
		/// </summary>
		public void FlushLines(bool messagesChanged = false)
		{
			lock (_LineSync)
			{
				if (_UncommittedLines.Count > 0)
				{
					var commitedLines = new LinkedList<Line>();
					LinkedListNode<Line> nextNode = null;
					for (var cur = _UncommittedLines.First; cur != null; cur = nextNode)
					{
						nextNode = cur.Next;
						if (cur.Value.AssociatedMessage?.IsCompleted ?? true)
						{
							if (cur.Value.AssociatedScope?.IsCompleted ?? true)
							{
								_UncommittedLines.Remove(cur);
								commitedLines.AddLast(cur);
							}
						}
					}

					// Committed lines pass through a grouping by MessageAndScope before they are
					// appended.
					_PermanentLines.AddRange(from l in commitedLines group l by new MessageAndScope {Message = l.AssociatedMessage, Scope = l.AssociatedScope}
					into g from groupedLine in g select groupedLine);
				}
			}

			RaiseUpdatedEvent(messagesChanged);
		}

		/// <summary>
		/// Per-document state: how many permanent lines were already processed, the rows shown
		/// under a project filter, and the pending lines appended after them.
		/// </summary>
		public struct DocumentSyncContext
		{
			public int LastPermanentLineCount;
			public List<Line> FilteredLines;
			public Line[] TemporaryLines;
			public ProjectInfo ScopeFilter;
		}

		/// <summary>
		/// Updates the document incrementally. It drops rows beyond the processed permanent lines,
		/// appends newly committed lines, then the current pending lines, then a trailing empty
		/// line. A change of selected project resets the count, so the whole document is rebuilt.
		/// </summary>
		public void SynchronizeToDocument(EditableTextBuffer doc, ref DocumentSyncContext ctx)
		{
			lock (this._LineSync)
			{
				if (!ReferenceEquals(ctx.ScopeFilter, _SelectedProjectScope))
					ctx.LastPermanentLineCount = 0;

				if (doc.LineCount > ctx.LastPermanentLineCount)
					doc.RemoveLines(ctx.LastPermanentLineCount, doc.LineCount - ctx.LastPermanentLineCount);

				if (_SelectedProjectScope?.IsSpecificProject == true)
				{
					ctx.FilteredLines = new List<Line> { Capacity = _PermanentLines.Count};
					while (ctx.LastPermanentLineCount < _PermanentLines.Count)
					{
						if (_SelectedProjectScope?.IsMatch(_PermanentLines[ctx.LastPermanentLineCount].Project) ?? true)
						{
							ctx.FilteredLines.Add(_PermanentLines[ctx.LastPermanentLineCount]);
							doc.AppendLine(_PermanentLines[ctx.LastPermanentLineCount].Data.Text);
						}

						ctx.LastPermanentLineCount++;
					}
				}
				else
				{
					ctx.FilteredLines = null;
					while (ctx.LastPermanentLineCount < _PermanentLines.Count)
					{
						doc.AppendLine(_PermanentLines[ctx.LastPermanentLineCount].Data.Text);
						ctx.LastPermanentLineCount++;
					}
				}

				if (_UncommittedLines.Count == 0)
					ctx.TemporaryLines = null;
				else
					ctx.TemporaryLines = _UncommittedLines.ArrayWhere(l=>_SelectedProjectScope?.IsMatch(l.Project) ?? true);

				foreach (var l in ctx.TemporaryLines ?? Array.Empty<Line>())
				{
					var line = l;
					doc.AppendLine(line.Data.Text);
				}

				doc.AppendLine("");
			}
		}

		public Line GetLineRecord(int index, DocumentSyncContext documentCookie)
		{
			if (index < 0)
				return default(Line);


			lock (_LineSync)
			{
				// LastPermanentLineCount counts source lines examined, so with a project filter
				// the committed rows are counted by FilteredLines instead.
				int permanentRows = documentCookie.FilteredLines?.Count ?? documentCookie.LastPermanentLineCount;
				if (index < permanentRows)
				{
					var lines = documentCookie.FilteredLines ?? _PermanentLines;
					if (index >= lines.Count)
						return default(Line);
					return lines[index];
				}
				
				index -= permanentRows;
				if (documentCookie.TemporaryLines == null || index >= documentCookie.TemporaryLines.Length)
					return default(Line);
				return documentCookie.TemporaryLines[index];
			}
		}


		public event EventHandler Updated;

		/// <summary>
		/// Returns the permanent-line index of the next or previous message that differs from the
		/// one at the given line, after clamping the line into range. It returns -1 when none is
		/// found or no lines exist. With errorsOnly, non-error messages are skipped.
		/// </summary>
		public int LocateNextMessage(bool up, bool errorsOnly, int line)
		{
			lock (_LineSync)
			{
				if (line < 0)
					line = 0;
				if (line >= _PermanentLines.Count)
					line = _PermanentLines.Count - 1;
				if (line < 0)
					return -1;
				var msg = _PermanentLines[line].AssociatedMessage;
				var step = up ? -1 : 1;
				for (; line >= 0 && line < _PermanentLines.Count; line += step)
				{
					var lineInfo = _PermanentLines[line];
					if (!ReferenceEquals(lineInfo.AssociatedMessage, msg) && lineInfo.AssociatedMessage != null)
					{
						if (errorsOnly && lineInfo.AssociatedMessage.Record.MessageType != ParsedBuildMessageType.Error)
							continue;

						// Advances to the far end of the found message in the search direction;
						// for example, searching down onto a three-line message returns its last
						// line.
						while (line > 0 && line < _PermanentLines.Count - 1 &&
							   ReferenceEquals(_PermanentLines[line + step].AssociatedMessage, lineInfo.AssociatedMessage))
							line += step;
						return line;
					}
				}
			}

			return -1;
		}

		/// <summary>
		/// Returns the index of the first permanent line attached to the message, or -1 for null or
		/// when no committed line carries it.
		/// </summary>
		public int LocateSpecificMessage(Message selectedMessage)
		{
			if (selectedMessage == null)
				return -1;
			lock (_LineSync)
				for (int i = 0; i < _PermanentLines.Count; i++)
					if (ReferenceEquals(_PermanentLines[i].AssociatedMessage, selectedMessage))
						return i;
			return -1;
		}


		bool _HideRedundantMessages;
		string _MessageFilter;

		/// <summary>
		/// These settings live in application settings, which are saved on each change before the
		/// message list is refiltered.
		/// </summary>
		public bool ShowErrors
		{
			get => HostHelpers.AppServices.AppSettings.AdvancedBuild.ShowErrors;
			set
			{
				HostHelpers.AppServices.AppSettings.AdvancedBuild.ShowErrors = value;
				HostHelpers.AppServices.AppSettings.Save();
				OnPropertyChanged(nameof(ShowErrors));
				ApplyMessageFilters();
			}
		}

		public bool ShowWarnings
		{
			get => HostHelpers.AppServices.AppSettings.AdvancedBuild.ShowWarnings;
			set
			{
				HostHelpers.AppServices.AppSettings.AdvancedBuild.ShowWarnings = value;
				HostHelpers.AppServices.AppSettings.Save();
				OnPropertyChanged(nameof(ShowWarnings));
				ApplyMessageFilters();
			}
		}

		public bool ShowNotes
		{
			get => HostHelpers.AppServices.AppSettings.AdvancedBuild.ShowNotes;
			set
			{
				HostHelpers.AppServices.AppSettings.AdvancedBuild.ShowNotes = value;
				HostHelpers.AppServices.AppSettings.Save();
				OnPropertyChanged(nameof(ShowNotes));
				ApplyMessageFilters();
			}
		}

		public bool PrioritizeErrors
		{
			get => HostHelpers.AppServices.AppSettings.AdvancedBuild.PrioritizeErrors;
			set
			{
				HostHelpers.AppServices.AppSettings.AdvancedBuild.PrioritizeErrors = value;
				HostHelpers.AppServices.AppSettings.Save();
				ApplyMessageFilters();
				OnPropertyChanged(nameof(PrioritizeErrors));
			}
		}

		/// <summary>
		/// Counts exclude redundant messages while those are hidden.
		/// </summary>
		public MessageCountInfo MessageCounts => _HideRedundantMessages ? _UniqueMessageCounts : _MessageCounts;

		MessageCountInfo _MessageCounts, _UniqueMessageCounts;


		public bool HideRedundantMessages
		{
			get { return _HideRedundantMessages; }
			set
			{
				_HideRedundantMessages = value;
				OnPropertyChanged(nameof(HideRedundantMessages));
				OnPropertyChanged(nameof(MessageCounts));
				ApplyMessageFilters();
			}
		}


		public string MessageFilter
		{
			get { return _MessageFilter; }
			set
			{
				_MessageFilter = value;
				OnPropertyChanged(nameof(MessageFilter));
				ApplyMessageFilters();
			}
		}

		public enum MessageSortMode
		{
			OriginalOrder,
			Project,
			Entity,
			FileLine,
			Description
		}

		/// <summary>
		/// Keeps a tally per message type; types other than error, warning and note are not
		/// counted.
		/// </summary>
		public struct MessageCountInfo
		{
			public int ErrorCount, WarningCount, NoteCount;

			public void Increment(ParsedBuildMessageType type)
			{
				switch (type)
				{
					case ParsedBuildMessageType.Error:
						ErrorCount++;
						break;

					case ParsedBuildMessageType.Warning:
						WarningCount++;
						break;

					case ParsedBuildMessageType.Note:
						NoteCount++;
						break;
				}
			}

			public string ErrorCountText => SizeFormatter.Pluralize(ErrorCount, "error", false);
			public string WarningCountText => SizeFormatter.Pluralize(WarningCount, "warning", false);
			public string NoteCountText => SizeFormatter.Pluralize(NoteCount, "message", false);
		}

		private struct MessageAndScope
		{
			internal Message Message;

			internal Scope Scope;

			public override int GetHashCode()
			{
				return base.GetHashCode();
			}

			public override bool Equals(object obj)
			{
				if (obj is MessageAndScope other)
				{
					if (this.Scope == null && other.Scope == null)
						return false;

					if (this.Message == null && other.Message == null)
						return false;
				}

				return base.Equals(obj);
			}
		}

		public class ProjectFilter
		{
			readonly string _Name;

			public ProjectFilter(string name)
			{
				_Name = name;
			}

			public bool IsSpecificProject => _Name != null;

			public bool IsMatch(ProjectInfo scope) => _Name == null || (_Name == scope?.Name);

			public override string ToString()
			{
				return _Name ?? "Entire Solution";
			}
		}

		public bool HasErrors => _MessageCounts.ErrorCount > 0;
		public bool HasAnyMessages => _MessageCounts.ErrorCount > 0 || _MessageCounts.WarningCount > 0 || _MessageCounts.NoteCount > 0;

		/// <summary>
		/// True while no line has arrived yet and a handler is waiting for the first one.
		/// </summary>
		public bool IsPending => _IsEmpty != 0 && FirstLineAdded != null;

		Message[] _FilteredMessages;
	}
}
