/*
 * Groups the messages and output lines produced for one build request within the log. Lines tied
 * to a scope stay uncommitted until Dispose marks it completed and flushes them. When the request
 * allows it, a scope also remembers its latest message per type, location and body, so that a
 * repeat can take the earlier one's place in the message list.
 */
using System;
using System.Collections.Generic;
using VelmeNex.WPF.Basics;
using ZalmeZa.Commands;
using MeldeTia.Tools;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
	public partial class AdvancedBuildLog : NotifyPropertyChangedImpl
	{
		public class Scope : BuildScopeBase, IDisposable
		{
			AdvancedBuildLog _Log;
			Action<Scope> _DisposeAction;
			public BuildRequest Info { get; }

			/// <summary>
			/// Filled only when the request allows overriding. Keys compare by value over type,
			/// location and body, since MessageKey is a struct with default field equality.
			/// </summary>
			Dictionary<MessageKey,Message> _MessagesByKey = new Dictionary<MessageKey, Message>();

			private struct MessageKey
			{
				public readonly ParsedBuildMessageType Type;
				public readonly SourceLocation4 Location;
				public readonly string Message;
				public MessageKey(ParsedBuildMessage msg)
				{
					Type = msg.MessageType;
					Location = msg.Location;
					Message = msg.Body;
				}

				public override string ToString()
				{
					return string.Format("{0} {1} {2}", Location, Type, Message);

				}
			}


			/// <summary>
			/// Only when Info.Flags has AccessFlags3.Allow does a message with the same type, location
			/// and body replace the previously recorded one; the newest one always becomes the
			/// stored entry.
			/// </summary>
			public Message GetOverriddenMessage(Message msg)
			{
				if ((Info.Flags & AccessFlags3.Allow) == 0)
					return null;
				var key = new MessageKey(msg.Record);
				Message result;
				_MessagesByKey.TryGetValue(key, out result);
				_MessagesByKey[key] = msg;
				return result;
			}

			public Scope(AdvancedBuildLog advancedBuildLog, BuildRequest scopeInfo, Action<Scope> disposeAction)
			{
				_Log = advancedBuildLog;
				Info = scopeInfo;
				_DisposeAction = disposeAction;
			}

			/// <summary>
			/// IsCompleted must be set before FlushLines, because FlushLines commits this scope's
			/// lines only once the scope reports completed.
			/// </summary>
			public void Dispose()
			{
				Tag?.Dispose();
				_DisposeAction?.Invoke(this);
				IsCompleted = true;
				_Log.FlushLines();
			}

			public bool IsCompleted { get; private set; }

			public IDisposable Tag { get; set; }
		}
	}
}
